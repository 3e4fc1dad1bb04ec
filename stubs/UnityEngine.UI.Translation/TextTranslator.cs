// Stand-in for the optional UI translator (UnityEngine.UI.Translation.dll) that the Translate calls
// look up by name: it translates whole texts from UserData/translation.txt of the game folder, one
// "text=translation" a line. Not the translator; see README.
using System.IO;
using System.Linq;

namespace UnityEngine.UI.Translation
{
	public static class TextTranslator
	{
		private const string File = "UserData/translation.txt";

		/// <summary>True when the text was found and replaced.</summary>
		public static bool Translate(ref string text)
		{
			if (text == null || !System.IO.File.Exists(File)) return false;
			var key = text + "=";
			var line = System.IO.File.ReadLines(File).FirstOrDefault(l => l.StartsWith(key));
			if (line == null) return false;
			text = line.Substring(key.Length);
			return true;
		}
	}
}
