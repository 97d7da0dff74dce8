// Stand-in for Rebex's zip library (paid licence; not to be used here), with only what
// RevelService.ExtractPackage calls. It hands on to System.IO.Compression.
using System;
using System.IO;
using System.IO.Compression;

namespace Rebex.IO
{
    public enum TransferMethod
    {
        Copy,
        Move
    }

    public enum ActionOnExistingFiles
    {
        OverwriteAll,
        SkipAll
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

        /// <summary>Extracts every entry under target, keeping the folders the archive names.</summary>
        public void ExtractAll(string target, TransferMethod method, ActionOnExistingFiles action)
        {
            var root = Path.GetFullPath(target);
            foreach (var entry in _archive.Entries)
            {
                var destination = Path.GetFullPath(Path.Combine(root, entry.FullName));
                if (entry.FullName.EndsWith("/"))
                {
                    Directory.CreateDirectory(destination);
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                if (action == ActionOnExistingFiles.OverwriteAll || !File.Exists(destination))
                    entry.ExtractToFile(destination, true);
            }
        }

        public void Dispose()
        {
            _archive.Dispose();
        }
    }
}
