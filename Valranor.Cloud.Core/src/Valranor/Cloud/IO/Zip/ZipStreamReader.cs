using System;
using System.IO;
using System.IO.Compression;

namespace Valranor.Cloud.IO.Zip
{
    /// <summary>
    /// Walks the files of a zip archive; each file's content stays readable after the walk moves on.
    /// </summary>
    internal sealed class ZipStreamReader : IDisposable
    {
        private readonly ZipArchive archive;
        private int index = -1;

        public ZipStreamReader(Stream stream)
        {
            archive = new ZipArchive(stream, ZipArchiveMode.Read, true);
        }

        /// <summary>
        /// The entry's path in the archive, with '/' between folders.
        /// </summary>
        public string CurrentName { get; private set; }

        public Stream CurrentStream { get; private set; }

        /// <summary>
        /// Moves to the next file, passing over folder entries.
        /// </summary>
        public bool ReadNextFile()
        {
            while (++index < archive.Entries.Count)
            {
                var entry = archive.Entries[index];
                if (entry.FullName.EndsWith("/", StringComparison.Ordinal))
                {
                    continue;
                }

                var content = new MemoryStream();
                using (var source = entry.Open())
                {
                    source.CopyTo(content);
                }

                content.Position = 0;
                CurrentName = entry.FullName;
                CurrentStream = content;
                return true;
            }

            return false;
        }

        public void Dispose()
        {
            archive.Dispose();
        }
    }
}
