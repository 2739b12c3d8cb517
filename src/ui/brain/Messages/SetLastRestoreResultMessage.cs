using Dalvabex.API;

namespace ui.brain.Messages
{
    /// <summary>
    /// SET_LAST_RESTORE_RESULT: How the last restore job ended.
    /// </summary>
    public class SetLastRestoreResultMessage : BaseBrainUIMessage
    {
        public SetLastRestoreResultMessage() : base(MessageType.SET_LAST_RESTORE_RESULT)
        {
        }

        public JobEventInformation Job { get; set; }
    }
}
