/*
 * Implements the template file writer interface by passing each call's arguments unchanged to
 * Handlers.File.ServeFile and returning its boolean result.
 */
using Valranor.Cloud.Web.Handlers;
using Valranor.Cloud.AppBase;
using System.IO;

namespace Valranor.Cloud.Web.Utilities
{
    public class TemplateFileWriter : ITemplateFileWriter
    {
        public  bool WriteFileDataToStream(AppContext context, string entity, string rid, string file, Stream writeOutput)
        {
            return Handlers.File.ServeFile(context, entity, rid, file, writeOutput);
        }
    }
}
