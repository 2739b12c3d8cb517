namespace ui.brain.Messages
{
    /// <summary>
    /// REQUEST_CLOSE_CONFIRMATION: Asks the page to confirm that the window may close.
    /// </summary>
    public class RequestCloseConfirmationMessage : BaseBrainUIMessage
    {
        public RequestCloseConfirmationMessage() : base(MessageType.REQUEST_CLOSE_CONFIRMATION)
        {
        }
    }
}
