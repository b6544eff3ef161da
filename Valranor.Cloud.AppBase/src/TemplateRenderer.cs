/*
 * A renderer is given a file writer with a file extension, then renders an entity, rid, file and
 * object for an app context. The writer copies file data for those values into a stream and
 * returns a success flag.
 */
namespace Valranor.Cloud.AppBase
{
    using System.IO;

    /// <summary>
    /// Base renderer.
    /// </summary>
    public interface ITemplateRenderer
    {
        void SetFileWriter(ITemplateFileWriter fileWriter, string fileExtension);

        void Render(AppContext context, string entity, string rid, string file, object obj);
    }

    public interface ITemplateFileWriter
    {
        bool WriteFileDataToStream(AppContext context, string entity, string rid, string file, Stream writeOutput);
    }
}
