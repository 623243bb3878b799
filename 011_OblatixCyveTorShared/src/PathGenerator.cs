using System.IO;

namespace Oblatix.CyveTor.Shared
{
    public static partial class PathGenerator
    {
        /// <summary>
        /// The path made from format, a suffix (".Upgrade") or a pattern where {0} stands for the
        /// path; when a file or folder already has that name, a counter is put before the suffix
        /// ("x.2.Upgrade", "x.3.Upgrade"…) until a free name is found.
        /// </summary>
        public static string GetNextFreeFilePath(string path, string format)
        {
            var candidate = Create(path, format, null);
            for (var counter = 2; File.Exists(candidate) || Directory.Exists(candidate); counter++)
                candidate = Create(path, format, counter);
            return candidate;
        }

        private static string Create(string path, string format, int? counter)
        {
            var basePath = counter == null ? path : path + "." + counter;
            return format.Contains("{0}") ? string.Format(format, basePath) : basePath + format;
        }
    }
}
