// Stand-in for I2 Localization's LocalizationManager: terms per language, read from the mods' CSV files by the loader.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace I2.Loc
{
    public static partial class LocalizationManager
    {
        public delegate void OnLocalizeCallback();

        static readonly Dictionary<string, Dictionary<string, string>> Languages =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        static string _language = "English";

        /// <summary>Raised when the language changes, so texts can be translated again.</summary>
        public static event OnLocalizeCallback OnLocalizeEvent;

        public static string CurrentLanguage
        {
            get => _language;
            // Any name is taken here, even one with no terms, and the event is raised for it; I2's
            // own setter only switches to a language its sources support, so an unknown name
            // leaves the current language unchanged there.
            set
            {
                if (string.Equals(_language, value, StringComparison.OrdinalIgnoreCase)) return;
                _language = value;
                OnLocalizeEvent?.Invoke();
            }
        }

        public static CultureInfo CurrentCulture => CultureOf(_language);

        /// <summary>The term's text in the current language, or null when there is none.</summary>
        public static string GetTranslation(string term) =>
            term != null && Languages.TryGetValue(_language, out var terms) && terms.TryGetValue(term, out var text) ? text : null;

        public static void AddTerm(string language, string term, string text)
        {
            if (!Languages.TryGetValue(language, out var terms))
                Languages[language] = terms = new Dictionary<string, string>(StringComparer.Ordinal);
            terms[term] = text;
        }

        public static void AddTerm(string term, string text) => AddTerm("English", term, text);

        public static void ClearTerms() => Languages.Clear();

        /// <summary>
        /// Reads a CSV of terms: a header "Key,Language1,Language2...", then a term a line; a field may be quoted.
        /// </summary>
        public static void AddCsv(string csv)
        {
            string[] header = null;
            foreach (List<string> row in ReadCsv(csv))
            {
                if (header == null) { header = row.ToArray(); continue; }
                for (int i = 1; i < row.Count && i < header.Length; i++)
                    if (row[0].Length > 0 && row[i].Length > 0)
                        AddTerm(header[i], row[0], row[i]);
            }
        }

        static IEnumerable<List<string>> ReadCsv(string csv)
        {
            var row = new List<string>();
            var field = new System.Text.StringBuilder();
            bool quoted = false;
            for (int i = 0; i < csv.Length; i++)
            {
                char c = csv[i];
                if (quoted)
                {
                    if (c == '"' && i + 1 < csv.Length && csv[i + 1] == '"') { field.Append('"'); i++; }
                    else if (c == '"') quoted = false;
                    else field.Append(c);
                }
                else if (c == '"') quoted = true;
                else if (c == ',') { row.Add(field.ToString()); field.Clear(); }
                else if (c == '\n' || c == '\r')
                {
                    if (c == '\r' && i + 1 < csv.Length && csv[i + 1] == '\n') i++;
                    row.Add(field.ToString()); field.Clear();
                    if (row.Count > 1 || row[0].Length > 0) yield return row;
                    row = new List<string>();
                }
                else field.Append(c);
            }
            row.Add(field.ToString());
            if (row.Count > 1 || row[0].Length > 0) yield return row;
        }

        static CultureInfo CultureOf(string language)
        {
            foreach (CultureInfo culture in CultureInfo.GetCultures(CultureTypes.NeutralCultures))
                if (string.Equals(culture.EnglishName, language, StringComparison.OrdinalIgnoreCase))
                    return culture;
            return null;
        }
    }
}
