using System;
using System.Collections;
using System.Web.Caching;

namespace Valranor.Cloud.AppBase
{
    /// <summary>
    /// The context of the running request, whichever host serves it.
    /// </summary>
    public abstract class AppContext
    {
        /// <summary>
        /// Both hosts call the handler on the thread that built its context.
        /// </summary>
        [ThreadStatic]
        private static AppContext current;

        private Action<SystemException> exceptionHandler;

        protected AppContext(AppContextType type)
        {
            ContextType = type;
            current = this;
        }

        public static AppContext Current => current;

        public static AppContextType ContextType { get; private set; }

        public abstract bool IsWebSocketRequest { get; }

        public abstract IDictionary Items { get; }

        public abstract Cache Cache { get; }

        public abstract IAppRequest Request { get; }

        public abstract IAppResponse Response { get; }

        public abstract void RewritePath(string path);

        public abstract void AcceptWebSocket(ProcessWebSocket processWebSocket, object state);

        public void SetExceptionHandler(Action<SystemException> handler)
        {
            exceptionHandler = handler;
        }

        protected void HandleException(Exception ex)
        {
            exceptionHandler?.Invoke(ex as SystemException ?? new SystemException(ex.Message, ex));
        }
    }
}
