using Dalvabex.API;

namespace ui.brain.Messages
{
    /// <summary>
    /// SET_CURRENT_ACTIVITY: The job that runs now and its state.
    /// </summary>
    public class SetCurrentActivityMessage : BaseBrainUIMessage
    {
        public SetCurrentActivityMessage() : base(MessageType.SET_CURRENT_ACTIVITY)
        {
        }

        public CurrentActivityType ActivityType { get; set; }
        public ProcessingState State { get; set; }
    }
}
