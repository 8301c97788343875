/*
 * Minimal INI reader: Parse fills sections of ordered key/value pairs, and the lookups only read
 * them afterwards. Section names match case-insensitively, and a repeated header merges into the
 * same list. Duplicate keys are kept in order, and Value returns the first match.
 */
using System;
using System.Collections.Generic;

namespace Caldenia.NewUpdater.Core
{
    public sealed class IniDocument
    {
        public static IniDocument Parse(string text)
        {
            var document = new IniDocument();
            List<KeyValuePair<string, string>> current = null;
            // Splitting on '\n' alone still handles CRLF text because Trim removes the trailing
            // '\r'. TrimStart drops a byte order mark at the start of the text.
            foreach (string rawLine in (text ?? string.Empty).Split('\n'))
            {
                string line = rawLine.Trim().TrimStart('\uFEFF');
                if (line.Length == 0 || line[0] == ';' || line[0] == '#')
                {
                    continue;
                }
                if (line[0] == '[' && line[line.Length - 1] == ']')
                {
                    current = document.GetOrAddSection(line.Substring(1, line.Length - 2).Trim());
                    continue;
                }
                int separator = line.IndexOf('=');
                // Pairs before any header are dropped, as are lines whose '=' is missing or first.
                // The value keeps any further '=' characters, so 'a=b=c' gives key a and value
                // b=c.
                if (current != null && separator > 0)
                {
                    current.Add(new KeyValuePair<string, string>(line.Substring(0, separator).Trim(), line.Substring(separator + 1).Trim()));
                }
            }
            return document;
        }

        private readonly Dictionary<string, List<KeyValuePair<string, string>>> sections = new Dictionary<string, List<KeyValuePair<string, string>>>(StringComparer.OrdinalIgnoreCase);

        public bool HasSection(string section)
        {
            return sections.ContainsKey(section);
        }

        public IList<KeyValuePair<string, string>> Entries(string section)
        {
            List<KeyValuePair<string, string>> values;
            // A known section returns its live list, so changes through it alter the document. An
            // unknown section gets a new empty list on each call.
            return sections.TryGetValue(section, out values) ? values : new List<KeyValuePair<string, string>>();
        }

        public string Value(string section, string key, string fallback)
        {
            foreach (KeyValuePair<string, string> entry in Entries(section))
            {
                if (string.Equals(entry.Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    return entry.Value;
                }
            }
            return fallback;
        }

        private List<KeyValuePair<string, string>> GetOrAddSection(string name)
        {
            List<KeyValuePair<string, string>> values;
            if (!sections.TryGetValue(name, out values))
            {
                values = new List<KeyValuePair<string, string>>();
                sections[name] = values;
            }
            return values;
        }
    }
}
