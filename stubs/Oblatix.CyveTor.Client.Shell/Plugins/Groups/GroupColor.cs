// Stand-in for the desktop UI shell's group color (WPF client, not rebuilt): the two versions of the
// plug-in API set it from an ARGB int or from a System.Drawing.Color.
namespace Oblatix.CyveTor.Plugins.Groups
{
	public struct GroupColor
	{
		public GroupColor(int argb)
		{
			Argb = argb;
		}

		public int Argb { get; }

		public static implicit operator GroupColor(int argb)
		{
			return new GroupColor(argb);
		}

		public static implicit operator GroupColor(System.Drawing.Color color)
		{
			return new GroupColor(color.ToArgb());
		}
	}
}
