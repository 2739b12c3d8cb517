/*
 * Unknown is 0, so a default value reads as Unknown.
 */
namespace ui.brain.StateHelpers
{
    public enum RecentActivityType
    {
        Unknown,
        ProcessingSet,
        JobInfo
    }
}
