/*
 * Cancelled is 0, so a default value reads as Cancelled rather than FolderSelected.
 */
namespace ui.brain.Messages
{
    public enum SelectRestoreFolderResultType
    {
        Cancelled,
        Error,
        FolderSelected
    }
}
