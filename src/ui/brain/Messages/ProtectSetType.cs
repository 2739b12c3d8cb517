/*
 * Exclusion is 0, so an uninitialized value means Exclusion, not Inclusion.
 */
namespace ui.brain.Messages
{
    public enum ProtectSetType
    {
        Exclusion,
        Inclusion
    }
}
