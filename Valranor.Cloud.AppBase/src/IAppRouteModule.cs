namespace Valranor.Cloud.AppBase
{
    /// <summary>
    /// Supports URL processing and ReWritable routing for any AppServer
    /// </summary>
    public interface IAppRouteModule
    {
        /// <summary>
        /// Rewrite the Request with AppContext and return False to gracefully terminate the Request.
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        bool RouteRequest(AppContext context);
    }
}
