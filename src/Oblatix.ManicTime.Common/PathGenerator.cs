/*
 * Finds a path beside the given file that no file occupies yet. For example, "/d/report.txt" with
 * suffix "-copy" gives "report-copy.txt", otherwise "report-copy2.txt", "report-copy3.txt" and so
 * on.
 */
using System.IO;

namespace Oblatix.ManicTime.Common
{
    public static class PathGenerator
    {
        public static string GetNextFreeFilePath(string path, string suffix)
        {
            var directory = Path.GetDirectoryName(path);
            var name = Path.GetFileNameWithoutExtension(path);
            var extension = Path.GetExtension(path);
            var candidate = Path.Combine(directory, name + suffix + extension);
            for (var i = 2; File.Exists(candidate); i++)
            {
                candidate = Path.Combine(directory, name + suffix + i + extension);
            }
            return candidate;
        }
    }
}
