/*
 * Reads a binary cache index into an array of read-only entries. ReadEntries reads a header of a
 * 32-bit value, a 64-bit value and a 32-bit record count, and discards the first two. It then
 * reads that many records in sequence from the same reader. Each record starts with a 64-bit value
 * and a boolean that are skipped, followed by six fields in a fixed order.
 */
using System;
using System.IO;
using System.Linq;

namespace PageCache
{
    /// <summary>
    /// Read-only holder for one index record; its fields are set only in the constructor.
    /// </summary>
    internal class CacheEntry
    {
        private readonly string path;

        private readonly string fileName;

        private readonly DateTime lastAccessTime;

        private readonly int count;

        private readonly string localTmpPath;

        private readonly string pagePos;

        public CacheEntry(string path, string fileName, DateTime lastAccessTime, int count, string localTmpPath, string pagePos)
        {
            this.path = path;
            this.fileName = fileName;
            this.lastAccessTime = lastAccessTime;
            this.count = count;
            this.localTmpPath = localTmpPath;
            this.pagePos = pagePos;
        }

        public string Path
        {
            get
            {
                return this.path;
            }
        }

        public string FileName
        {
            get
            {
                return this.fileName;
            }
        }

        public DateTime LastAccessTime
        {
            get
            {
                return this.lastAccessTime;
            }
        }

        public int Count
        {
            get
            {
                return this.count;
            }
        }

        public string LocalTmpPath
        {
            get
            {
                return this.localTmpPath;
            }
        }

        public string PagePos
        {
            get
            {
                return this.pagePos;
            }
        }
    }

    internal static class CacheIndexReader
    {
        public static CacheEntry[] ReadEntries(BinaryReader reader)
        {
            var context = new EntryReadContext();
            context.Reader = reader;

            // read tmpcount
            var _ = context.Reader.ReadUInt32();

            // skip last modified datetime for project file
            var __ = context.Reader.ReadInt64();

            // read tmp kvp count
            var tmpKVPCount = context.Reader.ReadUInt32();

            // The range index is ignored; ToArray forces every read to run at once, in order. A
            // count of zero gives an empty array. A count above int.MaxValue turns negative in the
            // cast, so Range throws.
            return Enumerable.Range(1, (int)tmpKVPCount).Select(context.ReadNextEntry).ToArray();
        }

        private static CacheEntry ReadEntry(BinaryReader reader)
		{
			var fileName = reader.ReadString();
			var path = reader.ReadString();
			// The stored value is used as DateTime ticks; a value outside DateTime's range throws.
			var lastAccessDateTime = new DateTime(reader.ReadInt64());
			var count = reader.ReadInt32();
			var localTmpPath = reader.ReadString();
			// Only the page position is trimmed; the other strings are kept exactly as read.
			var pagePos = reader.ReadString().Trim();

			return new CacheEntry(path, fileName, lastAccessDateTime, count, localTmpPath, pagePos);
		}

		/// <summary>
		/// Holds the shared reader so that ReadNextEntry can be passed to Select as a method group.
		/// </summary>
		private sealed class EntryReadContext
		{
			public BinaryReader Reader;

			public EntryReadContext()
			{
			}

			internal CacheEntry ReadNextEntry(int index)
			{
				// skip file length;
				var _ = Reader.ReadInt64();
				var __ = Reader.ReadBoolean();

				return CacheIndexReader.ReadEntry(Reader);
			}
		}
    }
}
