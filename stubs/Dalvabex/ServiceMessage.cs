// Stand-in for the maker's wire format between the client and the protection service: one JSON object a line.
using Dalvabex.Common.Infrastructure;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace Dalvabex.Common
{
    /// <summary>
    /// A command (Id, Command, Input), its reply (Id, Outcome, Information, Output) or a pushed event
    /// (Event, Value).
    /// </summary>
    public class ServiceMessage
    {
        private static readonly JsonSerializerSettings _settings = new JsonSerializerSettings
        {
            Converters = { new StringEnumConverter() },
            NullValueHandling = NullValueHandling.Ignore
        };

        public static readonly JsonSerializer Serializer = JsonSerializer.Create(_settings);

        public long Id { get; set; }
        public string Command { get; set; }
        public JToken Input { get; set; }
        public MessageOutcome Outcome { get; set; }
        public string Information { get; set; }
        public JToken Output { get; set; }
        public string Event { get; set; }
        public JToken Value { get; set; }

        public static JToken ToToken(object value) => value == null ? null : JToken.FromObject(value, Serializer);

        public string ToLine() => JsonConvert.SerializeObject(this, Formatting.None, _settings);

        public static ServiceMessage FromLine(string line) => JsonConvert.DeserializeObject<ServiceMessage>(line, _settings);
    }
}
