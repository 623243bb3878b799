using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Shared
{
    public static partial class FileHelper
    {
        private const int BufferSize = 81920;

        /// <summary>
        /// Copies in chunks, calling back with the bytes copied so far after each chunk.
        /// </summary>
        public static async Task CopyAsync(string sourcePath, string targetPath, bool overwrite = false, Action<long> bytesCopiedCallback = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            using (var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, true))
            using (var target = new FileStream(targetPath, overwrite ? FileMode.Create : FileMode.CreateNew, FileAccess.Write, FileShare.None, BufferSize, true))
            {
                var buffer = new byte[BufferSize];
                long copied = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
                    copied += read;
                    bytesCopiedCallback?.Invoke(copied);
                }
            }
        }
    }
}
