namespace Valranor.Cloud.AppBase
{
    /// <summary>
    /// Base service module for external embedded services
    /// </summary>
    public interface IAppServiceModule
    {
        /// <summary>
        /// Start this instance.
        /// </summary>
        /// <param name="hostUrl">Host URL.</param>
        void Start(string hostUrl);

        /// <summary>
        /// Stop this instance.
        /// </summary>
        void Stop();
    }
}
