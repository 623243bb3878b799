// Stand-in for the desktop UI shell's translation service (WPF client, not rebuilt).
namespace Oblatix.CyveTor.Plugins
{
	public interface ITranslator
	{
		string Translate(string key);

		/// <summary>
		/// Older name of Translate.
		/// </summary>
		string GetTranslation(string key);
	}
}
