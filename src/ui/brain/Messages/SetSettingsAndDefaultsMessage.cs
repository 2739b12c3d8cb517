using System.Collections.Generic;
using Dalvabex.API;

namespace ui.brain.Messages
{
    /// <summary>
    /// SET_SETTINGS_AND_DEFAULTS: The user settings, each with its value and its default.
    /// </summary>
    public class SetSettingsAndDefaultsMessage : BaseBrainUIMessage
    {
        public SetSettingsAndDefaultsMessage() : base(MessageType.SET_SETTINGS_AND_DEFAULTS)
        {
        }

        public List<UserPolicySetting> Settings { get; set; }
    }
}
