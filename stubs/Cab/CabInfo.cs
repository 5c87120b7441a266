// Small working replacement of WiX DTF's Microsoft.Deployment.Compression.Cab.CabInfo (Pack, Unpack, CopyTo):
// it hands the cabinet work to Debian's gcab. Not the WiX code.
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Microsoft.Deployment.Compression
{
    /// <summary>An archive file on disk.</summary>
    public abstract class ArchiveInfo
    {
        protected ArchiveInfo(string path)
        {
            FullName = Path.GetFullPath(path);
        }

        public string FullName { get; private set; }

        public void CopyTo(string destFileName, bool overwrite)
        {
            File.Copy(FullName, destFileName, overwrite);
        }
    }
}

namespace Microsoft.Deployment.Compression.Cab
{
    /// <summary>A cabinet file (.cab, .xsn).</summary>
    public class CabInfo : ArchiveInfo
    {
        public CabInfo(string path) : base(path)
        {
        }

        /// <summary>Packs every file under the folder (with its sub-folders) into the cabinet, MSZIP compressed.</summary>
        public void Pack(string sourceDirectory)
        {
            string[] entries = Directory.GetFileSystemEntries(sourceDirectory).Select(e => "\"" + Path.GetFileName(e) + "\"").ToArray();
            Gcab(sourceDirectory, "-c -z \"" + FullName + "\" " + string.Join(" ", entries));
        }

        /// <summary>Unpacks all files of the cabinet into the folder.</summary>
        public void Unpack(string destDirectory)
        {
            Gcab(destDirectory, "-x -C \"" + Path.GetFullPath(destDirectory) + "\" \"" + FullName + "\"");
        }

        private static void Gcab(string workingDirectory, string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo("gcab", arguments)
            {
                WorkingDirectory = workingDirectory,
                UseShellExecute = false,
                RedirectStandardError = true
            };
            using (Process gcab = Process.Start(start))
            {
                string error = gcab.StandardError.ReadToEnd();
                gcab.WaitForExit();
                if (gcab.ExitCode != 0) throw new IOException("gcab " + arguments + ": " + error);
            }
        }
    }
}
