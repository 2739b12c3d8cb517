using Dalvabex.API;

namespace ui.brain.Messages
{
    /// <summary>
    /// UPDATE_RESTORE_JOB_DETAILS: The state and counts of the restore job.
    /// </summary>
    public class UpdateRestoreJobDetailsMessage : BaseBrainUIMessage
    {
        public UpdateRestoreJobDetailsMessage() : base(MessageType.UPDATE_RESTORE_JOB_DETAILS)
        {
        }

        public JobEventInformation Job { get; set; }
    }
}
