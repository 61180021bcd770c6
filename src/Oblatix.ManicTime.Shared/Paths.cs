/*
 * Resolves a path against the current working directory.
 */
using System.IO;

namespace Oblatix.ManicTime.Shared
{
    public static class Paths
    {
        public static string GetAbsolutePath(string path)
        {
            return Path.GetFullPath(path);
        }
    }
}
