/*
 * Carries the recent activities to the page under UPDATE_RECENT_ACTIVITY; the class only holds the
 * list it is given and sorts nothing.
 */
using System.Collections.Generic;
using Dalvabex.API;

namespace ui.brain.Messages
{
    /// <summary>
    /// UPDATE_RECENT_ACTIVITY: The recent activities, newest first.
    /// </summary>
    public class UpdateRecentActivityMessage : BaseBrainUIMessage
    {
        public UpdateRecentActivityMessage() : base(MessageType.UPDATE_RECENT_ACTIVITY)
        {
        }

        public List<ActivityInformation> Activities { get; set; }
    }
}
