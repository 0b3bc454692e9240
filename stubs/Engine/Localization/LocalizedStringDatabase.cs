// Stand-in for the engine's string database: tables come from CSV files in <out>/Localization (the file name is
// the table name; header key,<locale code>...; quoted fields may hold commas, quotes ("") and line breaks).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine.Localization.Tables;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.Localization.Settings
{
    public class LocalizedStringDatabase
    {
        // table name -> entry key -> locale code -> text
        Dictionary<string, Dictionary<string, Dictionary<string, string>>> tables;
        AsyncOperationHandle initialization;

        internal LocalizedStringDatabase()
        {
        }

        /// <summary>
        /// The text of the entry in the locale. An entry missing or empty in that locale falls back to the project
        /// locale (en); a key missing from the table gives the key itself. An unknown table throws.
        /// </summary>
        public string GetLocalizedString(string tableReference, string tableEntryReference, Locale locale, FallbackBehavior fallbackBehavior)
        {
            // Every CSV table is read synchronously on the first lookup or initialization. The
            // Localization package instead loads string tables as Addressables assets.
            Load();
            if (!tables.TryGetValue(tableReference, out var table))
            {
                throw new KeyNotFoundException("No string table '" + tableReference + "'");
            }
            if (table.TryGetValue(tableEntryReference, out var texts))
            {
                if (texts.TryGetValue(locale.Identifier.Code, out string text) && text.Length > 0)
                {
                    return text;
                }
                if (texts.TryGetValue(LocalizationSettings.ProjectLocale.Identifier.Code, out text) && text.Length > 0)
                {
                    return text;
                }
            }
            return tableEntryReference;
        }

        internal AsyncOperationHandle Initialize()
        {
            if (initialization == null)
            {
                try
                {
                    Load();
                    // The handle is done at once, whereas the package's initialization completes
                    // over later frames. A failure reading the tables is stored, so each later
                    // call gets that same failed handle back.
                    initialization = new AsyncOperationHandle(null);
                }
                catch (Exception e)
                {
                    initialization = new AsyncOperationHandle(e);
                }
            }
            return initialization;
        }

        void Load()
        {
            if (tables != null)
            {
                return;
            }
            var loaded = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>();
            string folder = Path.Combine(AppContext.BaseDirectory, "Localization");
            foreach (string file in Directory.GetFiles(folder, "*.csv"))
            {
                loaded[Path.GetFileNameWithoutExtension(file)] = ReadTable(file);
            }
            tables = loaded;
        }

        static Dictionary<string, Dictionary<string, string>> ReadTable(string file)
        {
            var rows = ParseCsv(File.ReadAllText(file, Encoding.UTF8));
            if (rows.Count == 0 || rows[0].Count < 2 || rows[0][0] != "key")
            {
                throw new InvalidDataException(file + ": the first row must be key,<locale code>...");
            }
            var header = rows[0];
            var table = new Dictionary<string, Dictionary<string, string>>();
            for (int r = 1; r < rows.Count; r++)
            {
                var row = rows[r];
                var texts = new Dictionary<string, string>();
                for (int c = 1; c < row.Count && c < header.Count; c++)
                {
                    texts[header[c]] = row[c];
                }
                table[row[0]] = texts;
            }
            return table;
        }

        static List<List<string>> ParseCsv(string text)
        {
            var rows = new List<List<string>>();
            var row = new List<string>();
            var field = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted)
                {
                    if (c != '"')
                    {
                        field.Append(c);
                    }
                    else if (i + 1 < text.Length && text[i + 1] == '"')
                    {
                        field.Append('"');
                        i++;
                    }
                    else
                    {
                        quoted = false;
                    }
                }
                else if (c == '"')
                {
                    quoted = true;
                }
                else if (c == ',')
                {
                    row.Add(field.ToString());
                    field.Clear();
                }
                else if (c == '\r' || c == '\n')
                {
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                    {
                        i++;
                    }
                    EndRow(rows, row, field);
                    row = new List<string>();
                }
                else
                {
                    field.Append(c);
                }
            }
            EndRow(rows, row, field);
            return rows;
        }

        static void EndRow(List<List<string>> rows, List<string> row, StringBuilder field)
        {
            row.Add(field.ToString());
            field.Clear();
            // Blank lines hold no entry.
            if (row.Count > 1 || row[0].Length > 0)
            {
                rows.Add(row);
            }
        }
    }
}
