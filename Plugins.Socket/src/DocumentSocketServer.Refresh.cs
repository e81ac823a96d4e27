using Finkit.ManicTime.Shared.Logging;
using System;
using System.Net;
using WebSocketSharp.Server;

namespace Plugins.Socket
{
    public partial class DocumentSocketServer
    {
        /// <summary>
        /// Does nothing while a server is listening. Otherwise it binds a new server on _port to
        /// loopback only. Failures, such as the port being taken, are logged, and the next call
        /// tries again.
        /// </summary>
        private void Refresh()
        {
            if (WebSocketServer != null && WebSocketServer.IsListening)
            {
                return;
            }

            try
            {
                WebSocketServer = new WebSocketServer(IPAddress.Loopback, _port);
                WebSocketServer.AddWebSocketService<DocumentExtension>("/");
                WebSocketServer.Start();
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
            }
        }
    }
}
