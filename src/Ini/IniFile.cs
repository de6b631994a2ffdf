using System;
using System.Collections.Generic;
using System.IO;

namespace Ini
{
    /// <summary>
    /// A plain [section] / key=value file, read and written in managed code. Section and key
    /// names match without regard to case.
    /// </summary>
    public class IniFile
    {
        public string path;

        public IniFile(string INIPath)
        {
            path = INIPath;
        }

        /// <summary>
        /// The key's value, or Default when the file, section or key is missing.
        /// </summary>
        public string IniReadString(string Section, string Key, string Default)
        {
            if (File.Exists(path) == false)
                return Default;
            List<string> lines = new List<string>(File.ReadAllLines(path));
            int end;
            int index = FindKey(lines, Section, Key, out end);
            if (index < 0)
                return Default;
            string line = lines[index];
            return line.Substring(line.IndexOf('=') + 1).Trim();
        }

        /// <summary>
        /// Replaces the key's value, or adds the key and its section where they are missing.
        /// Every other line is kept.
        /// </summary>
        public void IniWriteString(string Section, string Key, string Value)
        {
            List<string> lines = new List<string>();
            if (File.Exists(path))
                lines.AddRange(File.ReadAllLines(path));
            int end;
            int index = FindKey(lines, Section, Key, out end);
            if (index >= 0)
                lines[index] = Key + "=" + Value;
            else if (end >= 0)
                lines.Insert(end, Key + "=" + Value);
            else
            {
                lines.Add("[" + Section + "]");
                lines.Add(Key + "=" + Value);
            }
            File.WriteAllLines(path, lines.ToArray());
        }

        /// <summary>
        /// The key's line index, or -1. end is where a new key of the section goes (after its
        /// last non-blank line), or -1 when the section is missing.
        /// </summary>
        private static int FindKey(List<string> lines, string Section, string Key, out int end)
        {
            end = -1;
            bool inSection = false;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                if (line.StartsWith("["))
                {
                    inSection = string.Compare(line.Trim('[', ']').Trim(), Section, true) == 0;
                    if (inSection)
                        end = i + 1;
                }
                else if (inSection && (line.Length > 0))
                {
                    end = i + 1;
                    int equals = line.IndexOf('=');
                    if ((equals > 0) && (string.Compare(line.Substring(0, equals).Trim(), Key, true) == 0))
                        return i;
                }
            }
            return -1;
        }
    }
}
