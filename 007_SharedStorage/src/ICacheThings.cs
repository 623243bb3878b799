/*
 * Lets a component switch its caching on or off.
 */
namespace Shared.Storage
{
	public interface ICacheThings
	{
		void EnableCache(bool enabled);
	}
}
