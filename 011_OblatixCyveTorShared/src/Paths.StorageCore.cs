using System.IO;

namespace Oblatix.CyveTor.Shared
{
    public static partial class Paths
    {
        /// <summary>
        /// A relative path is taken from the current directory.
        /// </summary>
        public static string GetAbsolutePath(string path)
        {
            return Path.GetFullPath(path);
        }
    }
}
