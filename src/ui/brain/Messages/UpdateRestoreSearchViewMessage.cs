using System.Collections.Generic;
using Dalvabex.API;

namespace ui.brain.Messages
{
    /// <summary>
    /// UPDATE_RESTORE_SEARCH_VIEW: The backed-up files and folders whose names match the search.
    /// </summary>
    public class UpdateRestoreSearchViewMessage : BaseBrainUIMessage
    {
        public UpdateRestoreSearchViewMessage() : base(MessageType.UPDATE_RESTORE_SEARCH_VIEW)
        {
        }

        public string SearchText { get; set; }
        public List<CatalogLocation> Results { get; set; }
        public SearchError Error { get; set; }
    }
}
