/*
 * Loads every embedded resource whose name contains locale- into a per-language table once, in the
 * static constructor. Key lookups are then answered against the language picked by
 * SetLanguageFromLocale. CurrentLanguage starts as en, so lookups made before any call use the en
 * bundle.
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
        /// <summary>
        /// Outer key is the language code taken from the resource name; inner map is message key to
        /// translated text.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> _bundle;
        public static string CurrentLanguage { get; private set; } = "en";
        static I18NHelper()
        {
            _bundle = new Dictionary<string, Dictionary<string, string>>();
            var localeResources =
                Assembly.GetExecutingAssembly()
                    .GetManifestResourceNames().Where(r => r.Contains("locale-"));
            foreach (var locale in localeResources)
            {
                // Takes the text after the first hyphen, then drops everything from the first dot
                // on. For example, a resource named X.locale-fr.json gives fr.
                var lang = locale.Split("-")[1]?.Split(".")[0];
                // The first resource found for a language wins; later ones with the same code are
                // skipped.
                if (_bundle.ContainsKey(lang))
                {
                    continue;
                }
                using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(locale);
                using var reader = new StreamReader(stream);
                var translations = reader.ReadToEnd();
                var languageBundle = Serializer.ToObject<Dictionary<string, string>>(translations);
                _bundle.Add(lang, languageBundle);
            }

            //we must at least have load in the 'en' bundle otherwise we break all translation calls
            if (_bundle.Keys.Count == 0)
            {
                Log.Fatal("Unable to load locale bundle files!");
            }
        }

        public static void SetLanguageFromLocale(string locale)
        {
            int idx = locale.IndexOf('-');
            string csLanguage;
            if (idx > 0)
            {
                csLanguage = locale.Substring(0, idx); //get language part (ignore culture(s) for now
            }
            else
            {
                csLanguage = locale;
            }

            // An unknown language falls back to en: de-DE is cut to de at the hyphen, and with no
            // de bundle the result is en.
            if (!_bundle.ContainsKey(csLanguage))
            {
                csLanguage = "en";
            }

            CurrentLanguage = csLanguage;
        }

        public static string Localize(string key)
        {
            // Missing keys return an empty string, so untranslated text shows blank rather than
            // throwing.
            return _bundle[CurrentLanguage].ContainsKey(key)
                ? _bundle[CurrentLanguage][key]
                : "";
        }
    }
}
