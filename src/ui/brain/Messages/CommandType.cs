/*
 * Names four command kinds; InitializeARE is 0 and is therefore the default value.
 */
namespace ui.brain.Messages
{
    public enum CommandType
    {
        InitializeARE,
        UpdateClient,
        Url,
        ViewFilesWithIssues
    }
}
