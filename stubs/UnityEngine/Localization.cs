// Stand-in for the engine's Localization package: locales, string tables (loaded by the host from
// a plain data file with a key column and a column per locale code) and LocalizedString.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;

namespace UnityEngine.Localization
{
    public readonly record struct LocaleIdentifier(string Code)
    {
        public override string ToString() => Code;
    }

    public class Locale : ScriptableObject
    {
        public LocaleIdentifier Identifier { get; private set; }

        public static Locale CreateLocale(string code)
        {
            var locale = CreateInstance<Locale>();
            locale.Identifier = new LocaleIdentifier(code);
            locale.name = code;
            return locale;
        }
    }

    /// <summary>
    /// A table entry's text in the selected locale; StringChanged gives it to a new handler and
    /// again whenever the locale or the reference changes.
    /// </summary>
    [Serializable]
    public class LocalizedString
    {
        string m_Table;
        string m_Entry;
        event ChangeHandler m_Changed;

        public delegate void ChangeHandler(string value);

        public LocalizedString() => LocalizationSettings.SelectedLocaleChanged += _ => Refresh();

        public LocalizedString(string tableReference, string entryReference) : this()
        {
            m_Table = tableReference;
            m_Entry = entryReference;
        }

        /// <summary>
        /// Arguments are stored here but never used when building the text, whereas the
        /// Localization package uses a LocalizedString's Arguments to format the entry.
        /// </summary>
        public IList<object> Arguments { get; set; }

        public string TableReference { get => m_Table; set { m_Table = value; Refresh(); } }
        public string TableEntryReference { get => m_Entry; set { m_Entry = value; Refresh(); } }

        public event ChangeHandler StringChanged
        {
            add { m_Changed += value; if (m_Table != null) value(GetLocalizedString()); }
            remove { m_Changed -= value; }
        }

        public string GetLocalizedString()
        {
            var entry = m_Table == null ? null : ((StringTable)LocalizationSettings.StringDatabase.GetTable(m_Table))?.GetEntry(m_Entry);
            return entry?.GetLocalizedString() ?? string.Empty;
        }

        void Refresh()
        {
            if (m_Table != null)
                m_Changed?.Invoke(GetLocalizedString());
        }
    }
}

namespace UnityEngine.Localization.Tables
{
    public class StringTableEntry
    {
        readonly string m_Value;
        internal StringTableEntry(string value) => m_Value = value;
        public string GetLocalizedString() => m_Value;
    }

    public class LocalizationTable : ScriptableObject { }

    public class StringTable : LocalizationTable
    {
        internal readonly Dictionary<string, StringTableEntry> m_Entries = new Dictionary<string, StringTableEntry>();

        /// <summary>Null when the key has no text in this table's locale.</summary>
        public StringTableEntry GetEntry(string key) => key != null && m_Entries.TryGetValue(key, out var entry) ? entry : null;
    }
}

namespace UnityEngine.Localization.Settings
{
    public class LocalizedStringDatabase
    {
        // table name -> locale code -> table
        readonly Dictionary<string, Dictionary<string, StringTable>> m_Tables = new Dictionary<string, Dictionary<string, StringTable>>();

        /// <summary>
        /// Loads a table from a CSV file whose first row is "key" and the locale codes; the first
        /// locale is used while none is selected.
        /// </summary>
        public void AddTable(string tableName, string csvPath)
        {
            var rows = File.ReadAllLines(csvPath).Where(l => l.Length > 0).Select(SplitCsv).ToList();
            var locales = new Dictionary<string, StringTable>();
            for (int column = 1; column < rows[0].Count; column++)
            {
                var table = ScriptableObject.CreateInstance<StringTable>();
                foreach (var row in rows.Skip(1))
                    if (column < row.Count && row[column].Length > 0)
                        table.m_Entries[row[0]] = new StringTableEntry(row[column]);
                locales[rows[0][column]] = table;
            }
            m_Tables[tableName] = locales;
            LocalizationSettings.RaiseSelectedLocaleChanged();
        }

        static List<string> SplitCsv(string line)
        {
            var cells = new List<string>();
            var cell = new System.Text.StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '"' && quoted && i + 1 < line.Length && line[i + 1] == '"')
                    cell.Append(line[++i]);
                else if (c == '"')
                    quoted = !quoted;
                else if (c == ',' && !quoted)
                {
                    cells.Add(cell.ToString());
                    cell.Clear();
                }
                else
                    cell.Append(c);
            }
            cells.Add(cell.ToString());
            return cells;
        }

        /// <summary>The table for the selected locale; null when there is no such table.</summary>
        public LocalizationTable GetTable(string tableReference)
        {
            if (!m_Tables.TryGetValue(tableReference, out var locales) || locales.Count == 0)
                return null;
            var code = LocalizationSettings.SelectedLocale?.Identifier.Code;
            return code != null && locales.TryGetValue(code, out var table) ? table : locales.Values.First();
        }
    }

    public static class LocalizationSettings
    {
        static Locale s_SelectedLocale;

        public static event Action<Locale> SelectedLocaleChanged;

        public static LocalizedStringDatabase StringDatabase { get; } = new LocalizedStringDatabase();

        public static Locale SelectedLocale
        {
            get => s_SelectedLocale;
            set
            {
                s_SelectedLocale = value;
                RaiseSelectedLocaleChanged();
            }
        }

        internal static void RaiseSelectedLocaleChanged() => SelectedLocaleChanged?.Invoke(s_SelectedLocale);
    }
}
