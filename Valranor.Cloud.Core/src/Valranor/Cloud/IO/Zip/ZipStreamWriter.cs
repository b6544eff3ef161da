using System;
using System.IO;
using System.IO.Compression;

namespace Valranor.Cloud.IO.Zip
{
    /// <summary>
    /// Writes files into a zip archive on the stream; the archive is complete once disposed. Each
    /// entry holds the whole content stream, read from its start.
    /// </summary>
    internal sealed class ZipStreamWriter : IDisposable
    {
        private readonly ZipArchive archive;

        public ZipStreamWriter(Stream stream)
        {
            archive = new ZipArchive(stream, ZipArchiveMode.Create, true);
        }

        public void Write(string name, Stream content)
        {
            using (var target = archive.CreateEntry(name).Open())
            {
                content.Position = 0;
                content.CopyTo(target);
            }
        }

        public void Dispose()
        {
            archive.Dispose();
        }
    }
}
