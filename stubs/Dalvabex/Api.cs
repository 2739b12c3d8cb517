// Stand-in for the maker's API types: the inputs and outputs of the protection service's commands.
using System;
using System.Collections.Generic;
using System.Linq;
using Dalvabex.Client.Infrastructure;
using Dalvabex.Client.Infrastructure.VaultDeviceServiceReference;

namespace Dalvabex.API
{
    public delegate void PolicyChangedEventHandler();

    public enum ProcessingState
    {
        Idle,
        Preparing,
        Processing,
        Completed
    }

    public enum LocalDeviceState
    {
        Unknown,
        NotProvisioned,
        NotProtected,
        Protecting,
        Protected
    }

    public enum VaultServerState
    {
        Unknown,
        Online,
        Offline
    }

    [Flags]
    public enum ActivityType
    {
        None = 0,
        Backup = 1,
        Restore = 2,
        VaultErase = 4
    }

    public enum JobState
    {
        Submitted,
        Running,
        Completed,
        Cancelled,
        Failed
    }

    public class JobEventInformation
    {
        public Guid JobId { get; set; }
        public ActivityType JobType { get; set; }
        public JobState JobState { get; set; }
        public int TotalFiles { get; set; }
        public int FilesProcessed { get; set; }
        public int FilesFailed { get; set; }
    }

    public class EmptyMessage
    {
    }

    public class SimpleStringMessage
    {
        public bool Success { get; set; }
        public string Value { get; set; }
    }

    #region Activation

    public class ActivationIdentity
    {
        public ActivationIdentity(Guid companyId, string machineName, string activationCode, string managementServerUrl)
        {
            CompanyId = companyId;
            MachineName = machineName;
            ActivationCode = activationCode;
            ManagementServerUrl = managementServerUrl;
        }

        public Guid CompanyId { get; }
        public string MachineName { get; }
        public string ActivationCode { get; }
        public string ManagementServerUrl { get; }
    }

    public class ActivationInformation
    {
        public ActivationReturnCodes ActivationReturnCodes { get; set; }
        public DatabaseDeviceStatus DatabaseDeviceStatus { get; set; }
        public ActivationEscrowMethod ActivationEscrowMethod { get; set; }
        public string EscrowedData { get; set; }
        public string PublicKey { get; set; }
    }

    public class ActivationInput
    {
        public ActivationInput(ActivationIdentity identity, ActivationInformation information, string passphrase)
        {
            Identity = identity;
            Information = information;
            Passphrase = passphrase;
        }

        public ActivationIdentity Identity { get; }
        public ActivationInformation Information { get; }
        public string Passphrase { get; }
    }

    public class ActivationOutcome
    {
        public ActivationReturnCodes ActivationReturnCodes { get; set; }
    }

    public class DeviceHasBeenProvisionedInput
    {
    }

    public class DeviceHasBeenProvisionedOutput
    {
        public bool HasBeenProvisioned { get; set; }
        public string DeviceId { get; set; }
        public string MachineName { get; set; }
        public string LastActivationUrl { get; set; }
        public DateTime ActivationTimeUtc { get; set; }
    }

    #endregion

    #region At-rest encryption

    public enum AtRestEncryptionInitState
    {
        NoKeysetForCompany,
        NotInitialized,
        Initialized,
        ErrorIntializing
    }

    public enum AtRestEncryptionInitFailureReason
    {
        None,
        NoFileVersionsUsingKeyset,
        NoListeningEncryptors
    }

    public class GetAtRestEncryptionStateOutput
    {
        public AtRestEncryptionInitState InitState { get; set; }
        public AtRestEncryptionInitFailureReason FailureReason { get; set; }
    }

    #endregion

    #region Jobs and activity

    public class ActivityRequestMessage
    {
        public ActivityType ActivityTypes { get; set; }
        public int MaxEntries { get; set; }
    }

    /// <summary>
    /// A backup fills ProcessingSet; a restore or vault erase fills JobInformation.
    /// </summary>
    public class ActivityInformation
    {
        public Guid Id { get; set; }
        public ActivityType ActivityType { get; set; }
        public DateTime StartTimeUtc { get; set; }
        public DateTime EndTimeUtc { get; set; }
        public ProcessingSetInformation ProcessingSet { get; set; }
        public JobEventInformation JobInformation { get; set; }
    }

    public class ProcessingSetInformation
    {
        public int FilesProcessed { get; set; }
        public long BytesProcessed { get; set; }
        public int FilesFailed { get; set; }
    }

    public class ActivityMessage
    {
        public List<ActivityInformation> Activities { get; set; } = new List<ActivityInformation>();
    }

    public class JobFileListQuery
    {
        public Guid Id { get; set; }
    }

    public class FileProcessingJobListMessage
    {
        public List<FileProcessingInformation> Files { get; set; } = new List<FileProcessingInformation>();
    }

    #endregion

    #region Catalog and issues

    public class IssueListQuery
    {
    }

    public class FileIssue
    {
        public Guid Id { get; set; }
        public string FilePath { get; set; }
        public string Reason { get; set; }
        public DateTime TimeUtc { get; set; }
    }

    public class IssueListMessage
    {
        public List<FileIssue> Issues { get; set; } = new List<FileIssue>();
    }

    public enum FileIssueAction
    {
        Retry,
        Ignore
    }

    public class FileIssueActionMessage
    {
        public FileIssueAction Action { get; set; }
        public List<Guid> IssueIds { get; set; } = new List<Guid>();
    }

    public class FileIssueActionResultMessage
    {
        public int IssuesResolved { get; set; }
    }

    public class CatalogLocationQuery
    {
        public string Path { get; set; }
    }

    public class CatalogSearchQuery
    {
        public string SearchText { get; set; }
    }

    public class CatalogLocation
    {
        public string Path { get; set; }
        public string Name { get; set; }
        public bool IsFolder { get; set; }
        public long Size { get; set; }
        public DateTime LastModifiedUtc { get; set; }
    }

    public class CatalogLocationList
    {
        public List<CatalogLocation> Locations { get; set; } = new List<CatalogLocation>();
        public bool CatalogIsSyncing { get; set; }
    }

    #endregion

    #region Policy

    public class RuleSet
    {
        public string Name { get; set; }
        public List<string> IncludedLocations { get; set; } = new List<string>();
        public List<string> ExcludedLocations { get; set; } = new List<string>();
    }

    public class PolicyConfiguration
    {
        public List<RuleSet> RuleSets { get; set; } = new List<RuleSet>();
    }

    public class GetConfigurationInput
    {
    }

    public class GetConfigurationOutput
    {
        public PolicyConfiguration Configuration { get; set; }
    }

    public class SaveConfigurationInput
    {
        public PolicyConfiguration Configuration { get; set; }
    }

    public class SaveConfigurationOutput
    {
        public bool Success { get; set; }
    }

    public class RuleQueryInput
    {
        public RuleQueryInput(string[] locationsToQuery, string[] excludedRules)
        {
            LocationsToQuery = locationsToQuery;
            ExcludedRules = excludedRules;
        }

        public string[] LocationsToQuery { get; }
        public string[] ExcludedRules { get; }
    }

    [Flags]
    public enum EffectiveRuleSetGlobalInfluence
    {
        None = 0,
        LocationOnMountIsIllegal = 1,
        LocationPathIsIllegal = 2
    }

    public enum InclusionRuleValue
    {
        ExcludeLocation,
        IncludeLocation
    }

    public class LocationResult
    {
        public string Location { get; set; }
        public EffectiveRuleSetGlobalInfluence GlobalInfluences { get; set; }
        public InclusionRuleValue BackupInclusionRule { get; set; }
    }

    public class RuleQueryOutput
    {
        public LocationResult[] LocationResults { get; set; }
    }

    public class GetUserPolicySettingInput
    {
    }

    public class UserPolicySetting
    {
        public string Name { get; set; }
        public string RuntimeSetting { get; set; }
        public string DefaultSetting { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public bool BooleanRuntimeSetting => bool.TryParse(RuntimeSetting, out bool value) && value;
    }

    public class UserPolicySettingList
    {
        public List<UserPolicySetting> Settings { get; set; } = new List<UserPolicySetting>();

        public UserPolicySetting GetUserPolicySetting(string name) => Settings.FirstOrDefault(s => s.Name == name);
    }

    #endregion

    public class VerifyServiceCanWriteToLocationInput
    {
        public string Location { get; set; }
    }

    public class VerifyServiceCanWriteToLocationOutput
    {
        public bool CanWrite { get; set; }
    }
}

namespace Dalvabex.Client.Infrastructure.VaultDeviceServiceReference
{
    public enum ActivationReturnCodes
    {
        Success,
        NotConnectedToManagementServer,
        ErrorAuthenticatingWithManagementServer,
        InvalidDeviceID,
        BadPassphrase,
        BadDeviceStatus,
        BadClientVersion
    }

    public enum DatabaseDeviceStatus
    {
        Created,
        Reset
    }

    public enum ActivationEscrowMethod
    {
        None,
        Passphrase
    }
}
