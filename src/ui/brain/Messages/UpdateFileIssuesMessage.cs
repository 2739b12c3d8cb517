using System.Collections.Generic;
using Dalvabex.API;

namespace ui.brain.Messages
{
    /// <summary>
    /// UPDATE_FILE_ISSUES: The files the service could not protect.
    /// </summary>
    public class UpdateFileIssuesMessage : BaseBrainUIMessage
    {
        public UpdateFileIssuesMessage() : base(MessageType.UPDATE_FILE_ISSUES)
        {
        }

        public List<FileIssue> Issues { get; set; }
    }
}
