// Stand-in for the desktop UI shell's object builder (WPF client, not rebuilt).
namespace Oblatix.CyveTor.Common.ObjectBuilding
{
	public interface IObjectBuilder
	{
		/// <summary>
		/// Builds a new T, taking its constructor's arguments from the container.
		/// </summary>
		T Build<T>();
	}
}
