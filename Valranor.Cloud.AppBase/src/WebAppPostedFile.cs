/*
 * Exposes an ASP.NET HttpPostedFile through IAppPostedFile, reading each property from the wrapped
 * file on every access, so InputStream is the upload's own stream.
 */
using System.IO;
using System.Web;

namespace Valranor.Cloud.AppBase
{
    public class WebAppPostedFile : IAppPostedFile
    {
        private readonly HttpPostedFile _postedFile;

        public string FileName => _postedFile.FileName;

        public int ContentLength => _postedFile.ContentLength;

        public string ContentType => _postedFile.ContentType;

        public Stream InputStream => _postedFile.InputStream;

        public WebAppPostedFile(HttpPostedFile postedFile) 
        {
            _postedFile = postedFile;
        }
    }
}
