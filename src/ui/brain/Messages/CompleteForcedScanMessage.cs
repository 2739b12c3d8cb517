namespace ui.brain.Messages
{
    /// <summary>
    /// COMPLETE_FORCED_SCAN: The service has taken the request to scan now.
    /// </summary>
    public class CompleteForcedScanMessage : BaseBrainUIMessage
    {
        public CompleteForcedScanMessage() : base(MessageType.COMPLETE_FORCED_SCAN)
        {
        }
    }
}
