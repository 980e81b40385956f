/*
 * Defines the JSON envelope for WebSocket events, made of a type name and a string payload. The
 * constructor turns the enum into a fixed string through a lookup table, so the value on the wire
 * does not depend on enum numbers.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SbaServiceCore.WebSocket
{
    [DataContract]
    public class EventWebSocketData
    {
        public enum EventType
        {
            Echo,
            UsbBlocked,
            LoginExpired
        }

        /// <summary>
        /// An EventType added without an entry here makes the constructor throw SbaException for
        /// it.
        /// </summary>
        private readonly Dictionary<EventType, string> _eventTypeMapping = new Dictionary<EventType, string>()
        {
            {EventType.Echo, "Echo"},
            {EventType.UsbBlocked, "UsbBlocked"},
            {EventType.LoginExpired, "LoginExpired"}
        };

        [DataMember]
        public string Type { get; private set; }

        [DataMember]
        public string Payload { get; private set; }

        /// <summary>
        /// Sets neither Type nor Payload, so both stay null.
        /// </summary>
        public EventWebSocketData()
        {

        }

        public EventWebSocketData(EventType type, string payload)
        {
            if ( !_eventTypeMapping.ContainsKey(type) )
            {
                throw new SbaCommon.SbaException("Invalid EventWebSocketData EventType");
            }

            // Example: EventType.UsbBlocked becomes the Type string "UsbBlocked".
            this.Type = _eventTypeMapping[type];
            this.Payload = payload;
        }
    }
}
