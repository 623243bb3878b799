/*
 * Holds a user's name, which only the constructor sets.
 */
namespace Shared.Storage.Users
{
	public class UserDetails
	{
		public UserDetails(string name)
		{
			Name = name;
		}

		public string Name { get; private set; }
	}
}
