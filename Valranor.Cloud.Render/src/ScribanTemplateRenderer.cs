/*
 * Renders a template file through Scriban for the current request, choosing Liquid or standard
 * Scriban syntax from the configured extension. SetFileWriter must run before Render, because it
 * sets the parser, writer and extension that Render hands to ScribanTemplateLoader. Render loads
 * the file, parses it and exposes obj as globals, or a dictionary of entity, rid and file when obj
 * is null. It then writes the result as HTML. A load failure sets status 404, and parse or render
 * errors set 422 with a plain-text message.
 */
using Scriban;
using Scriban.Parsing;
using Scriban.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using Valranor.Cloud.AppBase;
using AppContext = Valranor.Cloud.AppBase.AppContext;

namespace Valranor.Cloud.Render
{
  public class ScribanTemplateRenderer : ITemplateRenderer
  {
    private delegate Template parseLiquid(string text, string sourceFilePath = null, ParserOptions? parserOptions = null, LexerOptions? lexerOptions = null);
    private parseLiquid parser;

    private ITemplateFileWriter fWriter;
    private string fileExt;

    public void SetFileWriter(ITemplateFileWriter fileWriter, string fileExtension)
    {
      fWriter = fileWriter;
      fileExt = fileExtension;

      // Only the exact lowercase ".liquid" selects Liquid parsing; any other extension, including
      // null, falls to Scriban syntax.
      if (".liquid".Equals(fileExt, StringComparison.Ordinal))
      {
        parser = Template.ParseLiquid;
      }
      else
      {
        parser = Template.Parse;
      }
    }

    public void Render(AppContext appContext, string entity, string rid, string file, object obj)
    {
      ScribanTemplateLoader loader = new ScribanTemplateLoader(appContext, entity, rid, fWriter, fileExt);

      string content;
      try
      {
        content = loader.Load(null, new SourceSpan(), file);
      }
      catch
      {
        appContext.Response.StatusCode = 404;
        return;
      }

      var template = parser(content);

      if (template.HasErrors)
      {
        appContext.Response.StatusCode = 422;
        appContext.Response.ContentType = "text/plain";
        // Parser messages are concatenated with no separator between them.
        appContext.Response.Write("Parse Error:" + String.Join("", template.Messages));
        return;
      }

      var context = new TemplateContext();
      context.TemplateLoader = loader;
      // Keeps .NET member names unchanged, so a template writes Entity rather than Scriban's
      // default snake_case entity.
      context.MemberRenamer = member => member.Name; // name as is

      context.EnableRelaxedMemberAccess = true;
      if (obj == null)
      {
        obj = new Dictionary<string, object>()
        {
          { "Entity", entity },
          { "RID", rid },
          { "File", file },
        };
      }
      var it = new ScriptObject();
      it.Import(obj, renamer: context.MemberRenamer);
      context.PushGlobal(it);

      try
      {
        var txt = template.Render(context);
        appContext.Response.ContentType = "text/html";
        appContext.Response.Write(txt);
      }
      catch (Exception x)
      {
        appContext.Response.StatusCode = 422;
        appContext.Response.ContentType = "text/plain";
        appContext.Response.Write("Render Error:" + x.Message);
      }
    }
  }
}
