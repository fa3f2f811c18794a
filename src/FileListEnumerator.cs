using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ObbeZa
{
    /// <summary>The selected paths of a transfer; a folder ends with a backslash.</summary>
    public class CArchiveList
    {
        public List<string> m_strList = new List<string>();

        public void add(string path)
        {
            m_strList.Add(path);
        }
    }

    /// <summary>
    /// Walks the selected files and folders in sets. Each folder comes as its path with a trailing
    /// backslash, before what it holds (its files, then its subfolders, by name), so that the host
    /// creates it first; empty folders come too. A file or folder that no longer exists is left out.
    /// </summary>
    public class CFileListEnumerator
    {
        private readonly Stack<string> m_pending = new Stack<string>();

        public CFileListEnumerator()
        {
        }

        public CFileListEnumerator(ref CArchiveList inputList)
        {
            Init_input_list(ref inputList);
        }

        /// <summary>Starts the walk over the list from its first entry.</summary>
        public void Init_input_list(ref CArchiveList inputList)
        {
            m_pending.Clear();
            for (int i = inputList.m_strList.Count - 1; i >= 0; i--)
            {
                m_pending.Push(inputList.m_strList[i]);
            }
        }

        /// <summary>Puts the next set of at most maxItems paths into setList (cleared first); returns how many, 0 at the end.</summary>
        public int GetNextSet(ref List<string> setList, int maxItems)
        {
            setList.Clear();
            string path;
            long size;
            while (setList.Count < maxItems && NextItem(out path, out size))
            {
                setList.Add(path);
            }
            return setList.Count;
        }

        /// <summary>
        /// Walks the next set of at most maxItems paths; gives the number of files in it and their
        /// bytes, and returns the number of paths, 0 at the end.
        /// </summary>
        public int GetNextSetInfo(ref long files, ref long size, int maxItems)
        {
            files = 0;
            size = 0;
            int count = 0;
            string path;
            long length;
            while (count < maxItems && NextItem(out path, out length))
            {
                count++;
                if (!path.EndsWith("\\"))
                {
                    files++;
                    size += length;
                }
            }
            return count;
        }

        private bool NextItem(out string path, out long size)
        {
            size = 0;
            while (m_pending.Count > 0)
            {
                path = m_pending.Pop();
                try
                {
                    if (path.EndsWith("\\"))
                    {
                        DirectoryInfo folder = new DirectoryInfo(path);
                        if (folder.Exists)
                        {
                            PushContent(path, folder);
                            return true;
                        }
                    }
                    else
                    {
                        FileInfo file = new FileInfo(path);
                        if (file.Exists)
                        {
                            size = file.Length;
                            return true;
                        }
                    }
                    RPCFTLog.WriteLogFile("CFileListEnumerator : no longer exists, left out : " + path);
                }
                catch (Exception ex)
                {
                    RPCFTLog.WriteLogFile("E @ CFileListEnumerator : " + path + " : " + ex.Message);
                }
            }
            path = null;
            return false;
        }

        private void PushContent(string folderPath, DirectoryInfo folder)
        {
            try
            {
                // Folder junctions and links inside are left out, so a link to a parent cannot
                // make the walk endless.
                List<string> content = folder.GetFiles().Select(f => f.Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                    .Select(n => folderPath + n)
                    .Concat(folder.GetDirectories().Where(d => (d.Attributes & FileAttributes.ReparsePoint) == 0)
                        .Select(d => d.Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                        .Select(n => folderPath + n + "\\"))
                    .ToList();
                for (int i = content.Count - 1; i >= 0; i--)
                {
                    m_pending.Push(content[i]);
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ CFileListEnumerator : cannot list " + folderPath + " : " + ex.Message);
            }
        }
    }

    /// <summary>The totals of an upload: the number of files and their bytes.</summary>
    public class CProgressInfo
    {
        private long m_total_files;
        private long m_total_size;

        public void inc_total_files(long count)
        {
            m_total_files += count;
        }

        public void add_to_total_size(long size)
        {
            m_total_size += size;
        }

        public long get_total_files()
        {
            return m_total_files;
        }

        public long get_total_size()
        {
            return m_total_size;
        }
    }
}
