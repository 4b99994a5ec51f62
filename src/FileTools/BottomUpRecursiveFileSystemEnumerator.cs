/*
 * Lists a directory tree bottom-up, yielding each subdirectory's contents before that
 * subdirectory, then the root's files, and the root itself last. Directories registered through
 * ExceptFor are skipped together with everything under them. Each level's listing is fetched as an
 * array before its entries are yielded, so callers can delete yielded entries while enumerating.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Enterprise.Common;

namespace Enterprise.Installation.CustomActions.FileTools
{
    public class BottomUpRecursiveFileSystemEnumerator : IFileSystemEnumerator
    {
        /// <summary>
        /// Exclusions build up across ExceptFor calls and last for the enumerator's lifetime.
        /// </summary>
        private readonly List<string> _directoryExceptions = new List<string>();

        public IEnumerable<FileSystemInfo> EnumerateFileSystem(DirectoryInfo rootDirectory)
        {
            // An excluded or missing root yields nothing. An excluded directory's parent is still
            // yielded, even though the excluded directory remains inside it.
            if (_directoryExceptions.Contains(rootDirectory.FullName, System.StringComparison.OrdinalIgnoreCase) || !rootDirectory.Exists)
            {
                yield break;
            }

            foreach (var enumerateFileSystem in rootDirectory.GetDirectories().SelectMany(EnumerateFileSystem))
            {
                yield return enumerateFileSystem;
            }

            foreach (var filesystemInfo in rootDirectory.GetFiles())
            {
                yield return filesystemInfo;
            }

            yield return rootDirectory;
        }

        public IFileSystemEnumerator ExceptFor(string[] exceptForDirectory)
        {
            _directoryExceptions.AddRange(exceptForDirectory);
            return this;
        }
    }
}
