/*
 * Success is 0 and the default; the three other values each name a distinct result.
 */
namespace ui.brain.Messages
{
    public enum SaveProxyResult
    {
        Success,
        BadScriptLocation,
        CantParseServer,
        GeneralError
    }
}
