/*
 * Echoes each client message back to the sending session only, wrapped as an Echo event and
 * serialized to JSON. Send failures are logged rather than thrown.
 */
using SbaCommon;
using WebSocketSharp;
using WebSocketSharp.Server;
using Logger = SbaCommon.Logger;

namespace SbaServiceCore.WebSocket
{
    public class EventWebSocketBehavior : WebSocketBehavior
    {
        protected override void OnMessage(MessageEventArgs e)
        {
            Logger.WriteDebug("Received message from client application: " + e.Data);

            EventWebSocketData messageReceived = new EventWebSocketData(EventWebSocketData.EventType.Echo, e.Data);

            try
            {
                // Send reaches only this session, unlike the broadcast in EventWebSocket.
                Send(Serializer.SerializeToJson(messageReceived));
            }
            catch ( System.Exception ex )
            {
                Logger.WriteDebug("Error sending event over web socket", ex);
            }
        }
    }
}
