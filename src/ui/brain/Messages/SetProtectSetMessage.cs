using System.Collections.Generic;

namespace ui.brain.Messages
{
    /// <summary>
    /// SET_PROTECT_SET: The protect set: each category with its included and excluded folders.
    /// </summary>
    public class SetProtectSetMessage : BaseBrainUIMessage
    {
        public SetProtectSetMessage() : base(MessageType.SET_PROTECT_SET)
        {
        }

        public List<ProtectSetCategory> Categories { get; set; }
    }
}
