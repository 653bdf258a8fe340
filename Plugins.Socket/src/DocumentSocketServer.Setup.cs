using Finkit.ManicTime.Shared.Logging;
using System;
using System.Net;
using WebSocketSharp.Server;

namespace Plugins.Socket
{
    public partial class DocumentSocketServer
    {
        /// <summary>
        /// Starts the server on the loopback address unless it is already listening; the timer calls
        /// this again, so a start that failed (the port taken) is retried.
        /// </summary>
        private void SetupWSS()
        {
            try
            {
                if (socketServer != null && socketServer.IsListening)
                {
                    return;
                }

                socketServer = new WebSocketServer(IPAddress.Loopback, port);
                socketServer.AddWebSocketService<DocumentExtension>("/");
                socketServer.Start();
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
            }
        }
    }
}
