using Newtonsoft.Json;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Plugins.Socket
{
    public class DocumentExtension : WebSocketBehavior
    {
        public DocumentExtension()
        {
            IgnoreExtensions = true;
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            var browserMessage = JsonConvert.DeserializeObject<BrowserMessage>(e.Data);

            if (browserMessage.ProcessId == null)
            {
                DocumentSocketServer.DocumentCacheByProcessName[browserMessage.ProcessName.ToLower()] = browserMessage;
            }
            else
            {
                DocumentSocketServer.DocumentCacheById[browserMessage.ProcessId.Value] = browserMessage;
            }
        }

        protected override void OnOpen()
        {
        }

        protected override void OnClose(CloseEventArgs e)
        {
        }

        protected override void OnError(ErrorEventArgs e)
        {
        }
    }
}
