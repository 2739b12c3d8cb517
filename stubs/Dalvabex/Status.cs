// Stand-in for the maker's client status types: what the protection service reports of its state.
using System;

namespace Dalvabex.Client.Infrastructure
{
    public class CatalogSummary
    {
        public long TotalFiles { get; set; }
        public long TotalBytes { get; set; }
    }

    public class ClientCodeUpdate
    {
        public bool UpdateAvailable { get; set; }
        public string AvailableVersion { get; set; }
    }

    public class CurrentActivity
    {
        public Dalvabex.API.ActivityType ActivityType { get; set; }
        public Guid JobId { get; set; }
        public Dalvabex.API.ProcessingState State { get; set; }
    }

    public class FileProcessingInformation
    {
        public string FilePath { get; set; }
        public long FileSize { get; set; }
    }

    public class RestoreFileProcessingInformation
    {
        public string FilePath { get; set; }
        public string TargetPath { get; set; }
        public long FileSize { get; set; }
    }

    [Flags]
    public enum DeviceLevelIssues
    {
        None = 0,
        AtRestEncryptionNotInitialized = 1,
        NoProtectedLocations = 2
    }

    public enum TransferStatus
    {
        Idle,
        Transferring,
        Completed
    }

    public class TransferProcessingInformation
    {
        public TransferStatus TransferStatus { get; set; }
        public int FilesTransferred { get; set; }
        public long BytesTransferred { get; set; }
        public long EstimatedTransferBytesRemaining { get; set; }
        public double CurrentTransferSpeedBytesPerSecond { get; set; }
    }

    public class IssueSummary
    {
        public int FileIssueCount { get; set; }
    }

    public class ScannerContext
    {
        public string CurrentFolder { get; set; }
        public int FoldersScanned { get; set; }
        public int FilesFound { get; set; }
    }

    public class VaultEraseProcessingInformation
    {
        public Guid JobId { get; set; }
        public Dalvabex.API.ProcessingState State { get; set; }
        public int TotalFiles { get; set; }
        public int FilesErased { get; set; }
    }

    public class MessageSummary
    {
    }

    public class CurrentClientStatus
    {
        public VaultEraseProcessingInformation CurrentVaultEraseProcessingInformation { get; set; }
        public string DeviceId { get; set; }
        public Dalvabex.API.ProcessingState RestoreProcessingState { get; set; }
        public Dalvabex.API.ProcessingState VaultEraseProcessingState { get; set; }
        public bool VaultIsOnline { get; set; }
    }
}

namespace Dalvabex.Client.Infrastructure.Notifier
{
    [Flags]
    public enum UserNotificationEventType
    {
        None = 0,
        BackupCompleted = 1,
        RestoreCompleted = 2,
        VaultEraseCompleted = 4,
        FileIssuesFound = 8
    }
}

namespace Dalvabex.Client.Infrastructure.Policy
{
    public static class UserPolicySettingNames
    {
        public const string IsCentrallyManagedDevice = "IsCentrallyManagedDevice";
        public const string AllowVaultErase = "AllowVaultErase";
    }
}
