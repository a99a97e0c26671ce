using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace TelroRix.Shared.Models
{
    /// <summary>
    /// The game's interface language. No dictionary ships with the project, so T gives the Swedish
    /// text it is handed; TL picks from texts given in the fixed order of Codes. The player's choice
    /// is kept in a small file under the user's application data, so it survives a restart.
    /// </summary>
    public static class GeoLang
    {
        static readonly string[] Codes = { "sv", "en", "de", "da", "no", "fi", "fr", "nl", "pl" };
        static readonly string[] Labels = { "Svenska", "English", "Deutsch", "Dansk", "Norsk", "Suomi", "Français", "Nederlands", "Polski" };
        static readonly string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "TelroRix", "lang");
        static string _chosen;

        /// <summary>The player's language code; "" means the device language.</summary>
        public static string Chosen
        {
            get
            {
                if (_chosen == null)
                    try { _chosen = File.Exists(FilePath) ? File.ReadAllText(FilePath).Trim() : ""; } catch { _chosen = ""; }
                return _chosen;
            }
            set
            {
                _chosen = value ?? "";
                try { Directory.CreateDirectory(Path.GetDirectoryName(FilePath)); File.WriteAllText(FilePath, _chosen); } catch { }
            }
        }

        /// <summary>The language in effect: the chosen one, else the device's when offered, else Swedish.</summary>
        public static string Lang
        {
            get
            {
                if (Chosen != "") return Chosen;
                var dev = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
                if (dev == "nb" || dev == "nn") dev = "no";
                return Array.IndexOf(Codes, dev) >= 0 ? dev : "sv";
            }
        }

        public static IEnumerable<(string code, string label)> Languages
        {
            get { for (int i = 0; i < Codes.Length; i++) yield return (Codes[i], Labels[i]); }
        }

        /// <summary>The Swedish text with each %name; replaced by its value.</summary>
        public static string T(string key, string sv, params (string name, string value)[] args)
        {
            foreach (var (name, value) in args) sv = sv.Replace("%" + name + ";", value);
            return sv;
        }

        /// <summary>The text of the current language from texts in the order of Codes; Swedish when it is missing or empty.</summary>
        public static string TL(string key, params string[] texts)
        {
            int i = Array.IndexOf(Codes, Lang);
            return i >= 0 && i < texts.Length && !string.IsNullOrEmpty(texts[i]) ? texts[i] : texts[0];
        }
    }
}
