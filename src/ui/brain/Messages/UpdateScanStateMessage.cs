using Dalvabex.API;
using Dalvabex.Client.Infrastructure;

namespace ui.brain.Messages
{
    /// <summary>
    /// UPDATE_SCAN_STATE: The state of the scanner and where it is.
    /// </summary>
    public class UpdateScanStateMessage : BaseBrainUIMessage
    {
        public UpdateScanStateMessage() : base(MessageType.UPDATE_SCAN_STATE)
        {
        }

        public ProcessingState State { get; set; }
        public ScannerContext Context { get; set; }
    }
}
