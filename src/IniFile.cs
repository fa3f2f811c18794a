/*
 * Reads and writes single key=value entries of an INI-style file. Every call loads the whole file
 * into lines. FindKey locates the key inside its section, and Write rewrites the whole file. One
 * static lock serializes all reads and writes of all instances within the process. The file keeps
 * the encoding detected from its byte order mark, and files without one are read in, and new files
 * get, the encoding given at construction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ObbeZa
{
    /// <summary>
    /// A settings file of [section] and key=value lines under App.dataPath (or at a full path).
    /// Sections and keys match without regard to case; a missing key reads as an empty string.
    /// </summary>
    public class IniFile
    {
        /// <summary>
        /// Static, so instances for different files also wait on each other.
        /// </summary>
        private static readonly object _lock = new object();
        private readonly string path;
        private readonly Encoding newFileEncoding;

        public IniFile(string iniPath) : this(iniPath, new UTF8Encoding(false))
        {
        }

        protected IniFile(string iniPath, Encoding encoding)
        {
            // A relative path is joined to App.dataPath by plain concatenation, with no separator
            // added.
            path = Path.IsPathRooted(iniPath) ? iniPath : App.dataPath + iniPath;
            newFileEncoding = encoding;
        }

        public string Read(string key, string section)
        {
            lock (_lock)
            {
                List<string> lines = ReadLines(out _);
                int index = FindKey(lines, key, section, out _);
                // The value is everything after the first '=', trimmed: for the line "a = b=c",
                // key a reads "b=c".
                return index < 0 ? string.Empty : lines[index].Substring(lines[index].IndexOf('=') + 1).Trim();
            }
        }

        public string ReadLarge(string key, string section)
        {
            return Read(key, section);
        }

        public void Write(string key, string value, string section)
        {
            lock (_lock)
            {
                Encoding encoding;
                List<string> lines = ReadLines(out encoding);
                int sectionEnd;
                int index = FindKey(lines, key, section, out sectionEnd);
                string line = key + "=" + value;
                // The key is replaced in place, inserted after the section's last key, or appended
                // with a new section header at the end of the file.
                if (index >= 0)
                    lines[index] = line;
                else if (sectionEnd >= 0)
                    lines.Insert(sectionEnd, line);
                else
                {
                    lines.Add("[" + section + "]");
                    lines.Add(line);
                }
                // Creates the containing folder, so the first write to a new location works.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                // The encoding read from the existing file is kept; a new file gets the
                // constructor's encoding.
                File.WriteAllLines(path, lines, encoding);
            }
        }

        private List<string> ReadLines(out Encoding encoding)
        {
            encoding = newFileEncoding;
            List<string> lines = new List<string>();
            if (!File.Exists(path))
                return lines;
            // The byte order mark decides the encoding; without one, the constructor's encoding is
            // used.
            using (StreamReader reader = new StreamReader(path, newFileEncoding, true))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                    lines.Add(line);
                // CurrentEncoding reflects the detection only after reading has started.
                encoding = reader.CurrentEncoding;
            }
            return lines;
        }

        // Returns the line of the key in the section, or -1; sectionEnd is where a new key of the
        // section goes (after its last key), or -1 when the section is missing.
        private static int FindKey(List<string> lines, string key, string section, out int sectionEnd)
        {
            sectionEnd = -1;
            bool inSection = false;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // A later header of another section ends the match. If a section appears
                    // twice, sectionEnd follows its last occurrence.
                    inSection = string.Equals(line.Substring(1, line.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
                    if (inSection)
                        sectionEnd = i + 1;
                    continue;
                }
                // Blank and ';' comment lines do not move sectionEnd, so a new key lands right
                // after the last key, not after trailing comments.
                if (!inSection || line.Length == 0 || line.StartsWith(";"))
                    continue;
                sectionEnd = i + 1;
                int eq = line.IndexOf('=');
                // A line starting with '=' has no key and is never matched.
                if (eq > 0 && string.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }
    }

    /// <summary>The same settings file, created as UTF-16 so that any host name or path fits.</summary>
    public class IniFileForUnicode : IniFile
    {
        /// <summary>
        /// Encoding.Unicode is UTF-16 little-endian, and new files are written with its byte order
        /// mark.
        /// </summary>
        public IniFileForUnicode(string iniPath) : base(iniPath, Encoding.Unicode)
        {
        }

        public string ReadUnicodeData(string key, string section)
        {
            return Read(key, section);
        }

        public void WriteUnicode(string key, string value, string section)
        {
            Write(key, value, section);
        }
    }
}
