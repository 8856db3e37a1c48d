/*
 * Holds one contributor's name parts and contact details for a given role, and fills in a display
 * name from them when none was set.
 */
namespace Scriptorium
{
	internal sealed class Author
	{
		internal string Key;
		internal string Name;
		internal string Role;
		internal string FirstName;
		internal string MiddleName;
		internal string LastName;
		internal string NickName;
		internal string HomePage;
		internal string Email;

		internal Author(string role)
		{
			Role = role;
		}

		/// <summary>
		/// Builds "Last, First" from whichever parts are non-empty, e.g. "Doe" and "Jane" give
		/// "Doe, Jane"; if both are empty it falls back to nickname, then home page, then email,
		/// and leaves an empty string if all are missing.
		/// </summary>
		internal void EnsureName()
		{
			if (Name == null || Name.Length == 0)
			{
				Name = "";
				if (LastName != null && LastName.Length > 0)
					Name = LastName;
				if (FirstName != null && FirstName.Length > 0)
				{
					if (Name.Length > 0)
						Name += ", ";
					Name += FirstName;
				}
				if (Name.Length == 0)
				{
					if (NickName != null && NickName.Length > 0)
						Name = NickName;
					else if (HomePage != null && HomePage.Length > 0)
						Name = HomePage;
					else if (Email != null && Email.Length > 0)
						Name = Email;
				}
			}
		}
	}
}
