using System.Net.WebSockets;
using System.Threading.Tasks;

namespace Valranor.Cloud.AppBase
{
    /// <summary>
    /// Serves one accepted WebSocket until it ends.
    /// </summary>
    public delegate Task ProcessWebSocket(WebSocket webSocket, object state);
}
