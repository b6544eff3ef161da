/*
 * Declares a one-method contract taking an AppContext and three strings; implementations define
 * the behavior.
 */
using Valranor.Cloud.AppBase;
using System;
using System.Web;

namespace Valranor.Cloud.Web.Utilities {
  public interface ITemplateRenderer {
    void Render(AppContext context, string entity, string rid, string file);
  }
}
