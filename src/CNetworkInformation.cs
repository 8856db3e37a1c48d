/*
 * Tracks the app's connection state in static fields shared by the whole process, and classifies
 * it as disconnected, metered or free. UpdateStatus refreshes only that level from the Windows
 * internet connection profile. UpdateStatusWithDescription also refreshes the profile name, the
 * adapter type and a readable cost description, which Name, Type and Description expose. When
 * ALibrary.useOneDrive is off, both methods report a free connection without querying the profile.
 * Callers must run an update before reading the properties, and Name, Type and Description keep
 * the values from the last UpdateStatusWithDescription call.
 */
using Windows.Networking.Connectivity;
using System;
using System.Net.NetworkInformation;

namespace Scriptorium
{
	internal sealed class NetworkConnectionStatus
	{
	static string name;
	static string type;
	static string description;

	internal const string descriptionForUnrestrictedConnection = "Connection is unrestricted";

	/// <summary>
	/// The values are ordered so that anything above Disconnected counts as connected, which
	/// IsConnected relies on.
	/// </summary>
	enum ConnectionLevel
		{
		Disconnected = 0,
		Metered = 1,
		Free = 2
		}

	static ConnectionLevel level;

	public NetworkConnectionStatus()
		{
		}

	public static string Name
		{
		get
			{
			return HtmlBridge.OutStr(name);
			}
		}

	public static string Type
		{
			get
			{
				return HtmlBridge.OutStr(type);
			}
		}

	/// <summary>
	/// The values follow IANA interface type numbers; if an adapter reports a number not listed
	/// here, ToString returns that number as text.
	/// </summary>
	internal enum IanaInterfaceType : uint
	{
		Unknown = 1,
		Ethernet = 6,
		TokenRing = 9,
		PPP = 23,
		LoopBack = 24,
		ATM = 37,
		WiFi = 71,
		Tunnel = 131,
		FireWire = 144
	}

	public static bool IsMetered { get { return level == ConnectionLevel.Metered; } }

	public static bool IsUnmetered { get { return level == ConnectionLevel.Free; } }

	public static bool IsConnected { get { return level > 0; } }

	public static string Description
		{
		get
			{
			return HtmlBridge.OutStr(description);
			}
		}

	public static string DescriptionForUnrestrictedConnection
		{
		get
			{
			return HtmlBridge.OutStr(descriptionForUnrestrictedConnection);
			}
		}

	/// <summary>
	/// Internet access is free when its cost type is Unrestricted and metered otherwise,
	/// constrained access counts as free, and every other connectivity level leaves the state
	/// Disconnected. Returns true when the level is metered or free.
	/// </summary>
	internal static bool UpdateStatus ()
		{
		if (!ALibrary.useOneDrive) { level = ConnectionLevel.Free; return true; }

		level = ConnectionLevel.Disconnected;
		ConnectionProfile profile = NetworkInformation.GetInternetConnectionProfile();
		if (profile != null)
			{
			switch (profile.GetNetworkConnectivityLevel())
				{
				case NetworkConnectivityLevel.InternetAccess:
					if (profile.GetConnectionCost().NetworkCostType == NetworkCostType.Unrestricted)
						level = ConnectionLevel.Free;
					else
						level = ConnectionLevel.Metered;
					break;
				case NetworkConnectivityLevel.ConstrainedInternetAccess:
					level = ConnectionLevel.Free;
					break;
				}
			}
		return level != 0;
		}

	/// <summary>
	/// Returns false on any exception, keeping whatever fields were already assigned before the
	/// failure.
	/// </summary>
	internal static bool UpdateStatusWithDescription ()
		{
		try {
			if (!ALibrary.useOneDrive) {
				level = ConnectionLevel.Free;
				description = "Disk";
				name = "Disk";
				type = "Disk";
				}
			else {
			level = ConnectionLevel.Disconnected;
			description = "No network connection";
			name = "No connection";
			type = "";
			ConnectionProfile profile = NetworkInformation.GetInternetConnectionProfile();
			if (profile != null)
				{
				name = profile.ProfileName;
				type = ((IanaInterfaceType)profile.NetworkAdapter.IanaInterfaceType).ToString();
				switch (profile.GetNetworkConnectivityLevel())
					{
					case NetworkConnectivityLevel.InternetAccess:
						ConnectionCost cost = profile.GetConnectionCost();
						switch (cost.NetworkCostType)
							{
							case NetworkCostType.Fixed:
								level = ConnectionLevel.Metered;
								description = "Fixed cost.";
								// Flags are appended in order, so a roaming connection over its
								// limit gets the roaming text followed by the over-limit text.
								if (cost.Roaming) description += " Roaming possibly cost per byte expensive.";
								if (cost.ApproachingDataLimit) description += " Approaching unrestricted limit";
								if (cost.OverDataLimit) description += " Over data limit or very costly";
								break;
							case NetworkCostType.Unknown:
								level = ConnectionLevel.Metered;
								description = "Maybe metered. Cost information is not available";
								break;
							case NetworkCostType.Unrestricted:
								level = ConnectionLevel.Free;
								description = descriptionForUnrestrictedConnection;
								break;
							case NetworkCostType.Variable:
								level = ConnectionLevel.Metered;
								description = "Connection is metered and costed on a per-byte basis"; 
								if (cost.Roaming) description += " and Roaming now: possibly on a very expensive network";
								break;
							}
						break;
					case NetworkConnectivityLevel.ConstrainedInternetAccess:
						level = ConnectionLevel.Free;
						description = "Internet cafe";
						break;
					case NetworkConnectivityLevel.LocalAccess:
						level = ConnectionLevel.Disconnected;
						description  = "No internet connection";
						break;
					}
				}
				}
			// A false answer from NetworkInterface.GetIsNetworkAvailable overrides any metered or
			// free level to Disconnected and is counted as an error.
			if (level != ConnectionLevel.Disconnected && !NetworkInterface.GetIsNetworkAvailable ()) 
				{
				level = ConnectionLevel.Disconnected;
				AnalyticsTracker.CountError(126);
				}
		return level != 0;
			}
		catch (System.Exception) { return false; }
		}
	}
}
