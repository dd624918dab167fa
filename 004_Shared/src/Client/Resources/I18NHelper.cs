/*
 * Loads an embedded JSON bundle once and holds the current language in static state shared by the
 * whole process. The bundle maps each language code to a table of keys and texts.
 * SetLanguageFromLocale chooses the language and Localize reads from it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Shared.Debug;
using Shared.Utility;

namespace Shared.Client.Resources
{
  public class I18NHelper
  {
    /// <summary>
    /// Localize indexes the bundle with this value directly, so it must name a language present
    /// there.
    /// </summary>
    private static string CurrentLanguage = "en";
    private static Dictionary<string, Dictionary<string, string>> _bundle = null;

    /// <summary>
    /// First throws if no resource name contains "locales.json". A null deserialization result is
    /// logged and left null, so the next call tries the load again.
    /// </summary>
    private static void LoadBundle() {
      if (_bundle != null) {
        return;
      }

      // Find the resource file
      var resourceName = Assembly.GetExecutingAssembly().GetManifestResourceNames().First(r => r.Contains("locales.json"));

      // Read the resource file
      using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
      using (var reader = new StreamReader(stream))
      {
        var json = reader.ReadToEnd();
        _bundle = Utility.Json.Serializer.ToObject<Dictionary<string, Dictionary<string, string>>>(json);
      }
      if (_bundle == null) {
        Log.Fatal("Unable to load locale bundle file!");
      }
    }

    public static void SetLanguageFromLocale(string locale) {
      LoadBundle();
      // "en-US" gives "en"; a locale with no hyphen, or with one at index 0, is used whole.
      var hyphenIndex = locale.IndexOf('-');
      string language = "";

      if (hyphenIndex > 0) {
        language = locale.Substring(0, hyphenIndex);
      } else {
        language = locale;
        CurrentLanguage = locale;
      }

      // Fallback to English to make sure we always find something
      if (!_bundle.ContainsKey(language)){
        language = "en";
      }

      CurrentLanguage = language;
    }

    public static string Localize(string key) {
      LoadBundle();

      // A missing key yields "", with no per-key fallback to English.
      if (_bundle[CurrentLanguage].ContainsKey(key)) 
      {
        return _bundle[CurrentLanguage][key];
      }

      return "";
    }
  }
}
