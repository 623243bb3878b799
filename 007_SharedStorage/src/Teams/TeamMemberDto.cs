/*
 * Stored form of one team member, holding the user id as MemberId.
 */
namespace Shared.Storage.Teams
{ 
	public class TeamMemberDto
	{
		public int MemberId { get; set; }
		public string DeviceName { get; set; }
	}
}
