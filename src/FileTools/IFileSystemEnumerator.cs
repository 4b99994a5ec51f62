/*
 * Abstracts enumerating file system entries for a given root directory.
 */
using System.Collections.Generic;
using System.IO;

namespace Enterprise.Installation.CustomActions.FileTools
{
    public interface IFileSystemEnumerator
    {
        IEnumerable<FileSystemInfo> EnumerateFileSystem(DirectoryInfo rootDirectory);
    }
}
