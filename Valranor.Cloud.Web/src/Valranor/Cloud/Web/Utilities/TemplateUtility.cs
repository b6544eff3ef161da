/*
 * Decides once, from the template_renderer setting, how custom web pages are served. With
 * "default" or "scriban", files carrying the matching template extension are rendered by a Scriban
 * renderer, and all others are written as plain files. With any other value or none, nothing
 * counts as a template and every file is written as is. Callers use only the two public delegates,
 * which are set in the static constructor and never change.
 */
using System;
using System.Configuration;
using System.IO;
using Valranor.Cloud.AppBase;
using Valranor.Cloud.Render;

namespace Valranor.Cloud.Web.Utilities
{
    public static class TemplateUtility
    {
        public delegate bool IsTemplateFileDelegate(string file);
        public delegate void RenderCustomWebPageDelegate(AppBase.AppContext context, string entity, string rid, string file);

        private static readonly ITemplateRenderer renderer;
        private static readonly string templateExtension;

        public static readonly IsTemplateFileDelegate IsTemplateFile;
        public static readonly RenderCustomWebPageDelegate RenderCustomWebPage;

        static TemplateUtility()
        {
            var rendererName = ConfigurationManager.AppSettings["template_renderer"];
            if (!string.IsNullOrEmpty(rendererName))
            {
                rendererName = rendererName.ToLowerInvariant();

                // The setting is lowercased first, so "Scriban" also matches. The extension
                // becomes "._tmpl" plus the name, e.g. "._tmplscriban", which Path.GetExtension
                // returns for page._tmplscriban.
                if (rendererName.Equals("default", StringComparison.Ordinal)
                    || rendererName.Equals("scriban", StringComparison.Ordinal))
                {
                    templateExtension = "._tmpl" + rendererName;
                    IsTemplateFile = IsTemplateFileInternal;
                    RenderCustomWebPage = RenderCustomWebPageInternal;
                    renderer = new ScribanTemplateRenderer();
                    renderer.SetFileWriter(new TemplateFileWriter(), templateExtension);
                    return;
                }
            }

            // Fallback with no renderer; the internal methods that need it are not assigned here.
            IsTemplateFile = IsTemplateFile_;
            RenderCustomWebPage = Handlers.File.WriteFile;
            renderer = null;
        }

        /// <summary>
        /// Strips any query or fragment, then compares the last extension case-insensitively:
        /// view/a._tmplScriban?x=1 gives ._tmplscriban and matches.
        /// </summary>
        private static bool IsTemplateFileInternal(string file)
        {
            var fileTemp = file;
            int pos = fileTemp.IndexOfAny(new[] { '?', '#' });
            if (pos > -1)
            {
                // remove the parameter from the file. e.g: http://.../view/filename.js?abc
                fileTemp = fileTemp.Substring(0, pos);
            }

            return templateExtension.Equals(Path.GetExtension(fileTemp).ToLowerInvariant(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Files without the template extension go to the plain file writer; template files go to
        /// the renderer.
        /// </summary>
        private static void RenderCustomWebPageInternal(AppBase.AppContext context, string entity, string rid, string file)
        {
            if (!IsTemplateFileInternal(file))
            {
                Handlers.File.WriteFile(context, entity, rid, file);
            }
            else
            {
                renderer.Render(context, entity, rid, file, null);
            }
        }

        private static bool IsTemplateFile_(string file)
        {
            return false;
        }
    }
}
