namespace Oblatix.CyveTor.Common.TagSources
{
	/// <summary>
	/// Settings of one tag source instance; each tag source has its own settings type.
	/// </summary>
	public interface ITagSourceSettings
	{
	}
}
