/*
 * Copies a directory tree, creating every folder first so each file's target folder exists, then
 * copying every file and overwriting any existing copy.
 */
using System.IO;

namespace Velderix.Common.Utils
{
    public static class FileUtils
    {
        public static void CopyFilesRecursively(string sourcePath, string targetPath)
        {
            Directory.CreateDirectory(targetPath);
            foreach (var directory in Directory.GetDirectories(sourcePath, "*", SearchOption.AllDirectories))
            {
                // Each target path comes from replacing every occurrence of sourcePath in the path
                // string with targetPath.
                Directory.CreateDirectory(directory.Replace(sourcePath, targetPath));
            }
            foreach (var file in Directory.GetFiles(sourcePath, "*", SearchOption.AllDirectories))
            {
                File.Copy(file, file.Replace(sourcePath, targetPath), true);
            }
        }
    }
}
