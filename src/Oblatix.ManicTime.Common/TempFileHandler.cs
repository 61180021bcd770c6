/*
 * Maps file names into one temporary folder and creates that folder on demand; the constructor
 * does not touch the disk.
 */
using System.IO;

namespace Oblatix.ManicTime.Common
{
    public class TempFileHandler
    {
        private readonly string _tempDirectory;

        public TempFileHandler(string tempDirectory)
        {
            _tempDirectory = tempDirectory;
        }

        public string GetFullPath(string path)
        {
            // Any directory part of the input is dropped, so "a/b/c.txt" maps to "c.txt" inside
            // the temp folder.
            return Path.Combine(_tempDirectory, Path.GetFileName(path));
        }

        public void EnsureTempDirectoryExists()
        {
            Directory.CreateDirectory(_tempDirectory);
        }
    }
}
