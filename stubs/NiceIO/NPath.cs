// Stand-in for NiceIO's NPath (served by no registry here): only what HashUtils calls.
using System;
using System.IO;

namespace NiceIO
{
    public class NPath
    {
        readonly string m_Path;

        public NPath(string path)
        {
            m_Path = path;
        }

        /// <summary>The full path with every link on it followed.</summary>
        public NPath ResolveWithFileSystem()
        {
            var full = Path.GetFullPath(m_Path);
            var target = File.Exists(full) ? new FileInfo(full).ResolveLinkTarget(true) : null;
            return new NPath(target?.FullName ?? full);
        }

        public string ReadAllText() => File.ReadAllText(m_Path);

        public void WriteAllText(string text) => File.WriteAllText(m_Path, text);

        public DateTime GetLastWriteTimeUtc() => File.GetLastWriteTimeUtc(m_Path);

        public override string ToString() => m_Path;
    }
}
