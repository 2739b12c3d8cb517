/*
 * Wraps each message for the page in a type and payload envelope and hands the one-line JSON to a
 * sender the caller supplies.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace ui.brain.Messages
{
    /// <summary>
    /// A message to the page: {"type": "&lt;MessageType name&gt;", "payload": {...the message's properties...}}.
    /// </summary>
    public abstract class BaseBrainUIMessage
    {
        /// <summary>
        /// Shared by all messages; StringEnumConverter writes enums as their names rather than
        /// numbers.
        /// </summary>
        private static readonly JsonSerializer _serializer = JsonSerializer.Create(new JsonSerializerSettings { Converters = { new StringEnumConverter() } });

        private readonly MessageType _messageType;

        protected BaseBrainUIMessage(MessageType messageType)
        {
            _messageType = messageType;
        }

        public void SendPayload(Action<string> send)
        {
            // FromObject uses the runtime type, so the subclass's public properties fill the
            // payload; a message with none gives an empty object.
            JObject message = new JObject
            {
                ["type"] = _messageType.ToString(),
                ["payload"] = JObject.FromObject(this, _serializer)
            };
            send(message.ToString(Formatting.None));
        }
    }
}
