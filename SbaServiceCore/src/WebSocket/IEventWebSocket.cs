/*
 * Lets callers push events to WebSocket clients without the concrete server type.
 */
namespace SbaServiceCore.WebSocket
{
    public interface IEventWebSocket
    {
        void SendEvent(EventWebSocketData eventData);
    }
}
