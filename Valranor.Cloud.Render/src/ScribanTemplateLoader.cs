using Scriban;
using Scriban.Parsing;
using Scriban.Runtime;
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Valranor.Cloud.AppBase;
using AppContext = Valranor.Cloud.AppBase.AppContext;

namespace Valranor.Cloud.Render
{
  /// <summary>
  /// Loads a template, and the templates it includes, through the module's file writer.
  /// </summary>
  public class ScribanTemplateLoader : ITemplateLoader
  {
    private readonly AppContext appContext;
    private readonly string entity;
    private readonly string rid;
    private readonly ITemplateFileWriter fWriter;
    private readonly string fileExt;

    public ScribanTemplateLoader(AppContext appContext, string entity, string rid, ITemplateFileWriter fileWriter, string fileExtension)
    {
      this.appContext = appContext;
      this.entity = entity;
      this.rid = rid;
      fWriter = fileWriter;
      fileExt = fileExtension;
    }

    public string GetPath(TemplateContext context, SourceSpan callerSpan, string templateName)
    {
      // An include without an extension names a file of the same kind as the page.
      return string.IsNullOrEmpty(Path.GetExtension(templateName)) ? templateName + fileExt : templateName;
    }

    public string Load(TemplateContext context, SourceSpan callerSpan, string templatePath)
    {
      using (var ms = new MemoryStream())
      {
        if (!fWriter.WriteFileDataToStream(appContext, entity, rid, templatePath, ms))
        {
          throw new FileNotFoundException("Template not found", templatePath);
        }
        return Encoding.UTF8.GetString(ms.ToArray());
      }
    }

    public ValueTask<string> LoadAsync(TemplateContext context, SourceSpan callerSpan, string templatePath)
    {
      return new ValueTask<string>(Load(context, callerSpan, templatePath));
    }
  }
}
