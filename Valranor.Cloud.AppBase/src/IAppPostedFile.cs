/*
 * Declares read-only views of an uploaded file (name, byte length, content type and a readable
 * stream) and a collection of such files.
 */
namespace Valranor.Cloud.AppBase
{
    using System.IO;

    /// <summary>
    /// HttpPostedFile
    /// </summary>
    public interface IAppPostedFile
    {
        string FileName { get; }

        int ContentLength { get; }

        string ContentType { get; }

        Stream InputStream { get; }
    }

    /// <summary>
    /// HttpPostedFileCollection
    /// </summary>
    public interface IAppPostedFileCollection
    {
        /// <summary>
        /// Files are looked up by zero-based position, while AllKeys exposes the collection's key
        /// names as a separate array.
        /// </summary>
        IAppPostedFile this[int index] { get; }

        int Count { get; }

        string[] AllKeys { get; }
    }
}
