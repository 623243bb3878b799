// Stand-in for the desktop UI shell's translation service (WPF client, not rebuilt): texts handed
// to it by key; a key without text reads as itself.
using System.Collections.Generic;

namespace Oblatix.CyveTor.Plugins
{
	public class Translator : ITranslator
	{
		private readonly IDictionary<string, string> _texts;

		public Translator(IDictionary<string, string> texts)
		{
			_texts = texts;
		}

		public string Translate(string key)
		{
			string text;
			return _texts.TryGetValue(key, out text) ? text : key;
		}

		public string GetTranslation(string key)
		{
			return Translate(key);
		}
	}
}
