// Stand-in for the Windows Runtime's Windows.Networking.Connectivity namespace: the internet connection profile and
// its cost. What it reports comes from SCRIPTORIUM_NETWORK, read once per process: "offline" (the default: no
// profile), "free" (internet access, unrestricted cost) or "metered" (internet access, fixed cost). Nothing here
// looks at the machine's adapters, so the analytics, cloud and catalog calls stay home unless the setting says so.
using System;

namespace Windows.Networking.Connectivity
{
	public enum NetworkConnectivityLevel { LocalAccess = 1, ConstrainedInternetAccess = 2, InternetAccess = 3 }

	public enum NetworkCostType { Unknown = 0, Unrestricted = 1, Fixed = 2, Variable = 3 }

	public delegate void NetworkStatusChangedEventHandler (object sender);

	public static class NetworkInformation
	{
		static string status = Normalize(Environment.GetEnvironmentVariable("SCRIPTORIUM_NETWORK")) ?? "offline";

		public static event NetworkStatusChangedEventHandler NetworkStatusChanged;

		public static ConnectionProfile GetInternetConnectionProfile ()
		{
			switch (status)
			{
				case "free": return new ConnectionProfile("Stand-in wired network", 6, NetworkCostType.Unrestricted);
				case "metered": return new ConnectionProfile("Stand-in metered network", 71, NetworkCostType.Fixed);
				default: return null;
			}
		}

		static string Normalize (string value)
		{
			value = (value ?? "").Trim().ToLowerInvariant();
			return value == "offline" || value == "free" || value == "metered" ? value : null;
		}
	}

	public sealed class ConnectionProfile
	{
		readonly NetworkCostType costType;

		internal ConnectionProfile (string profileName, uint ianaInterfaceType, NetworkCostType costType)
		{
			ProfileName = profileName;
			NetworkAdapter = new NetworkAdapter(ianaInterfaceType);
			this.costType = costType;
		}

		public string ProfileName { get; private set; }
		public NetworkAdapter NetworkAdapter { get; private set; }

		public NetworkConnectivityLevel GetNetworkConnectivityLevel () { return NetworkConnectivityLevel.InternetAccess; }

		public ConnectionCost GetConnectionCost () { return new ConnectionCost(costType); }
	}

	public sealed class NetworkAdapter
	{
		internal NetworkAdapter (uint ianaInterfaceType)
		{
			IanaInterfaceType = ianaInterfaceType;
		}

		public uint IanaInterfaceType { get; private set; }
	}

	public sealed class ConnectionCost
	{
		internal ConnectionCost (NetworkCostType networkCostType)
		{
			NetworkCostType = networkCostType;
		}

		public NetworkCostType NetworkCostType { get; private set; }
		public bool Roaming { get { return false; } }
		public bool OverDataLimit { get { return false; } }
		public bool ApproachingDataLimit { get { return false; } }
	}
}
