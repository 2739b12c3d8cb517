/*
 * Carries the file a restore is processing now to the page under
 * UPDATE_CURRENT_RESTORE_FILE_DETAILS; the class only holds it and has no logic.
 */
using Dalvabex.Client.Infrastructure;

namespace ui.brain.Messages
{
    /// <summary>
    /// UPDATE_CURRENT_RESTORE_FILE_DETAILS: The file being restored.
    /// </summary>
    public class UpdateCurrentRestoreFileDetailsMessage : BaseBrainUIMessage
    {
        public UpdateCurrentRestoreFileDetailsMessage() : base(MessageType.UPDATE_CURRENT_RESTORE_FILE_DETAILS)
        {
        }

        public RestoreFileProcessingInformation File { get; set; }
    }
}
