/*
 * Runs one process-wide WebSocket server that broadcasts JSON-serialized events to every connected
 * client. StartWebSocketServer builds and starts the server on the lazily created singleton.
 * SendEvent does nothing until then, and StopWebSocketServer stops the server through Dispose.
 * Failures to start, send or stop are logged, never thrown.
 */
using System;
using WebSocketSharp.Server;
using SbaCommon;

namespace SbaServiceCore.WebSocket
{
    public class EventWebSocket : Disposable, IEventWebSocket
    {
        private WebSocketServer _webSocketServer;

        /// <summary>
        /// Lazy&lt;T&gt; is thread-safe by default, so concurrent first access still builds a
        /// single instance.
        /// </summary>
        private static readonly Lazy<EventWebSocket> LazyInstance =
            new Lazy<EventWebSocket>(() => new EventWebSocket());

        public static EventWebSocket Instance
        {
            get { return LazyInstance.Value; }
        }

        private EventWebSocket() { }

        public static void StartWebSocketServer()
        {
            Instance.Start();
        }

        public static void StopWebSocketServer()
        {
            Instance.Dispose();
        }

        public void SendEvent(EventWebSocketData eventData)
        {
            // No server exists until Start succeeds, so events sent earlier are silently dropped.
            if (_webSocketServer == null)
            {
                return;
            }

            try
            {
                _webSocketServer.WebSocketServices.Broadcast(Serializer.SerializeToJson(eventData));
            }
            catch ( Exception ex )
            {
                Logger.WriteDebug("Error sending event over web socket", ex);
            }
        }

        private void Start()
        {
            try
            {
                if ( _webSocketServer != null )
                {
                    //already Started
                    return;
                }

                // If this constructor throws, the field stays null and a later Start retries. If
                // Start below throws, the field is already set, so later calls return early.
                _webSocketServer = new WebSocketServer(WcfConsts.WebSocketEndPoint);
                // Clients connect at /SbaServiceEvent, and each session gets its own
                // EventWebSocketBehavior instance.
                _webSocketServer.AddWebSocketService<EventWebSocketBehavior>("/SbaServiceEvent");
                // KeepClean makes the server clear out inactive sessions periodically.
                _webSocketServer.KeepClean = true;

                _webSocketServer.Start();
                Logger.WriteDebug("started web socket");
            }
            catch ( Exception ex)
            {
                Logger.WriteDebug("error starting web socket", ex);
            }
        }

        public override void DisposeManaged()
        {
            try
            {
                if ( _webSocketServer == null )
                {
                    //already Stopped
                    return;
                }

                _webSocketServer.Stop();
                Logger.WriteDebug("stopped web socket");
            }
            catch ( Exception ex)
            {
                Logger.WriteDebug("error stopping web socket", ex);
            }
        }
    }
}
