/*
 * Decides whether a folder is a file-system root or one of the system's special folders. Paths are
 * compared as full paths, ignoring case and without trailing separators.
 */
using System;
using System.IO;
using System.Linq;

namespace Alvario.Modules.Uninstall.Data
{
    /// <summary>
    /// Folders that are never leftovers: the roots of the file systems and the system's special
    /// folders.
    /// </summary>
    public class ForbiddenToUninstallDirectoriesProvider
    {
        public bool IsFolderForbidden(DirectoryInfo directoryInfo)
        {
            return this.IsFolderForbidden(directoryInfo.FullName);
        }

        public bool IsFolderForbidden(string folder)
        {
            var fullPath = Normalize(folder);
            // The root is normalized the same way, so C:\ and C:\Windows\.. both become C: and
            // match. A relative folder is resolved against the current directory.
            if (string.Equals(fullPath, Normalize(Path.GetPathRoot(Path.GetFullPath(folder))), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // The special folder list is read on each call. Folders this system lacks give an
            // empty path and are skipped.
            return Enum.GetValues(typeof(Environment.SpecialFolder))
                .Cast<Environment.SpecialFolder>()
                .Select(Environment.GetFolderPath)
                .Where(path => !string.IsNullOrEmpty(path))
                .Any(path => string.Equals(Normalize(path), fullPath, StringComparison.OrdinalIgnoreCase));
        }

        private static string Normalize(string folder)
        {
            return Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
    }
}
