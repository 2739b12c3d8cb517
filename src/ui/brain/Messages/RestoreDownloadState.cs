/*
 * Five restore download states; None is 0, and the rest are numbered 1 through 4 in declared
 * order.
 */
namespace ui.brain.Messages
{
    public enum RestoreDownloadState
    {
        None,
        PreparingToRestore,
        PreparingFiles,
        DownloadingBlocks,
        DoneDownloading
    }
}
