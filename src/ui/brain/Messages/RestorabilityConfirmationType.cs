/*
 * None is 0 and the default, separate from both Restorable and NotRestorable.
 */
namespace ui.brain.Messages
{
    public enum RestorabilityConfirmationType
    {
        None,
        Restorable,
        NotRestorable
    }
}
