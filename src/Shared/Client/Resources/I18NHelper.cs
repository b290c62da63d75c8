/*
 * Loads a map of language code to key to text from an embedded JSON resource on first use, then
 * serves strings from the table of the language picked by SetLanguageFromLocale, defaulting to en.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Resources
{
	public static class I18NHelper
	{
		public static string CurrentLanguage { get; private set; } = "en";

		private static Dictionary<string, Dictionary<string, string>> _bundle = null;

		private static void LoadBundle()
		{
			if (_bundle == null)
			{

				var resourceName = Assembly.GetExecutingAssembly().GetManifestResourceNames()
					.First(r => r.Contains("locales.json"));
				using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
				{
					using (StreamReader sr = new StreamReader(s))
					{
						_bundle = Serializer.ToObject<Dictionary<string, Dictionary<string, string>>>(sr.ReadToEnd());
					}
				}

				if (_bundle == null)
				{
					Log.Fatal("Unable to load locale bundle file!");
				}
			}
		}

		public static void SetLanguageFromLocale(string locale)
		{
			LoadBundle();

			// Keeps the part before the first hyphen, e.g. de-AT becomes de; with no hyphen or one
			// at index 0 the whole string is used, and an unknown result falls back to en.
			var hyphen = locale.IndexOf('-');
			string localeLanguage = "";
			if (hyphen > 0)
			{
				localeLanguage = locale.Substring(0, hyphen);
			}
			else
			{
				localeLanguage = locale;
			}

			if (!_bundle.ContainsKey(localeLanguage))
			{
				localeLanguage = "en";
			}

			CurrentLanguage = localeLanguage;
		}

		public static string Localize(string key)
		{
			LoadBundle();

			// Only the current language's table is searched; a key missing there returns an empty
			// string without trying en.
			if (_bundle[CurrentLanguage].ContainsKey(key))
			{
				return _bundle[CurrentLanguage][key];
			}

			return "";
		}
	}
}
