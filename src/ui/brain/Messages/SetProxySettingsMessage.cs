using Dalvabex.Common.Infrastructure.Messaging;

namespace ui.brain.Messages
{
    /// <summary>
    /// SET_PROXY_SETTINGS: The user proxy the service holds; null when none is set.
    /// </summary>
    public class SetProxySettingsMessage : BaseBrainUIMessage
    {
        public SetProxySettingsMessage() : base(MessageType.SET_PROXY_SETTINGS)
        {
        }

        public WebProxyItem Proxy { get; set; }
    }
}
