// Stand-in for Rebex's zip library (paid licence; not to be used here), with only what
// RevelService.ExtractPackage calls. It hands on to System.IO.Compression.
using System;
using System.IO;
using System.IO.Compression;

namespace Rebex.IO
{
    public enum TransferMethod
    {
        Copy
    }

    public enum ActionOnExistingFiles
    {
        OverwriteAll
    }
}

namespace Rebex.IO.Compression
{
    public enum ArchiveOpenMode
    {
        OpenExisting
    }

    public class ZipArchive : IDisposable
    {
        private readonly System.IO.Compression.ZipArchive _archive;

        public ZipArchive(string path, ArchiveOpenMode mode)
        {
            _archive = ZipFile.OpenRead(path);
        }

        /// <summary>Extracts every entry under target, keeping the folders the archive names and
        /// overwriting the files there.</summary>
        public void ExtractAll(string target, TransferMethod method, ActionOnExistingFiles action)
        {
            var root = Path.GetFullPath(target);
            foreach (var entry in _archive.Entries)
            {
                var destination = Path.GetFullPath(Path.Combine(root, entry.FullName));
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                if (entry.Name.Length > 0)
                    entry.ExtractToFile(destination, true);
            }
        }

        public void Dispose()
        {
            _archive.Dispose();
        }
    }
}
