using Dalvabex.Common.Infrastructure.Messaging.Restore;

namespace ui.brain.Messages
{
    /// <summary>
    /// SET_RESTORE_JOB_CONFIRMATION: The restore job the service made, waiting to be started.
    /// </summary>
    public class SetRestoreJobConfirmationMessage : BaseBrainUIMessage
    {
        public SetRestoreJobConfirmationMessage() : base(MessageType.SET_RESTORE_JOB_CONFIRMATION)
        {
        }

        public RestoreJobConfirmationType Result { get; set; }
        public SubmissionResult Submission { get; set; }
    }
}
