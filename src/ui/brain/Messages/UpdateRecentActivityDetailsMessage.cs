/*
 * Carries the files of one recent activity to the page, tagged with that activity's Id and Type;
 * Files is an untyped IList, so its element type depends on the sender.
 */
using System;
using System.Collections;
using ui.brain.StateHelpers;

namespace ui.brain.Messages
{
    /// <summary>
    /// UPDATE_RECENT_ACTIVITY_DETAILS: The files of one recent activity.
    /// </summary>
    public class UpdateRecentActivityDetailsMessage : BaseBrainUIMessage
    {
        public UpdateRecentActivityDetailsMessage() : base(MessageType.UPDATE_RECENT_ACTIVITY_DETAILS)
        {
        }

        public Guid Id { get; set; }
        public RecentActivityType Type { get; set; }
        public IList Files { get; set; }
    }
}
