/*
 * Two-value activation outcome; Error is 0, so a default-initialized value reads as Error.
 */
namespace ui.brain.Messages
{
    public enum ActivateResult
    {
        Error,
        Success
    }
}
