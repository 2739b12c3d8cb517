/*
 * Four kinds of replacement value; Bytes is 0 and therefore the default.
 */
namespace ui.brain.Messages
{
    public enum ReplacementType
    {
        Bytes,
        Number,
        Percent,
        String
    }
}
