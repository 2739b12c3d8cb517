using System.Collections.Generic;

namespace ui.brain.Messages
{
    /// <summary>
    /// SET_ALERTS_STATE: The alerts the page shows, each a text key with its values and the command
    /// that acts on it.
    /// </summary>
    public class SetAlertsStateMessage : BaseBrainUIMessage
    {
        public SetAlertsStateMessage() : base(MessageType.SET_ALERTS_STATE)
        {
        }

        public List<Alert> Alerts { get; set; } = new List<Alert>();
    }

    public class Alert
    {
        public string Key { get; set; }
        public List<AlertValue> Values { get; set; } = new List<AlertValue>();
        public CommandType? Command { get; set; }
        public string Url { get; set; }
    }

    /// <summary>
    /// A value to put in an alert's text, formatted as its type says.
    /// </summary>
    public class AlertValue
    {
        public ReplacementType Type { get; set; }
        public object Value { get; set; }
    }
}
