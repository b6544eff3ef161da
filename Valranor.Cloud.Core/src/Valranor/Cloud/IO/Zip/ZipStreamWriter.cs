using System;
using System.IO;
using System.IO.Compression;

namespace Valranor.Cloud.IO.Zip
{
    /// <summary>
    /// Writes files into a zip archive on the stream; the archive is complete once disposed.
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
                content.CopyTo(target);
            }
        }

        public void Dispose()
        {
            archive.Dispose();
        }
    }
}
