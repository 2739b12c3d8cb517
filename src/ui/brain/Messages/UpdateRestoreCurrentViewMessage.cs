using System.Collections.Generic;
using Dalvabex.API;

namespace ui.brain.Messages
{
    /// <summary>
    /// UPDATE_RESTORE_CURRENT_VIEW: The backed-up children of a folder.
    /// </summary>
    public class UpdateRestoreCurrentViewMessage : BaseBrainUIMessage
    {
        public UpdateRestoreCurrentViewMessage() : base(MessageType.UPDATE_RESTORE_CURRENT_VIEW)
        {
        }

        public string Path { get; set; }
        public List<CatalogLocation> Children { get; set; }
    }
}
