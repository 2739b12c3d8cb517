using Dalvabex.Client.Infrastructure;

namespace ui.brain.Messages
{
    /// <summary>
    /// UPDATE_BACKUP_STATS: How many files and bytes the backup holds.
    /// </summary>
    public class UpdateBackupStatsMessage : BaseBrainUIMessage
    {
        public UpdateBackupStatsMessage() : base(MessageType.UPDATE_BACKUP_STATS)
        {
        }

        public CatalogSummary CatalogSummary { get; set; }
    }
}
