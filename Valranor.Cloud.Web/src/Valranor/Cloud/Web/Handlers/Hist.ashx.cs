/*
 * Answers every request with one fixed text line, written through the shared application context's
 * response rather than the HttpContext argument.
 */
using Valranor.Cloud.AppBase;
using System.Web;

namespace Valranor.Cloud.Web.Handlers
{
	public class Hist : IHttpHandler
	{
		public bool IsReusable
        {
            get
            {
                return true;
            }
        }

		public void ProcessRequest(HttpContext context)
		{
			AppContext appContext = AppContext.Current;
			IAppResponse response = appContext.Response;
			response.Write("joy of code happening here");
		}
	}
}
