// Stand-in for the maker's client status: the service's last snapshot, with an event for each value that changes.
using System;
using System.Collections.Generic;
using Dalvabex.API;
using Dalvabex.Common;
using Dalvabex.Client.Infrastructure.Notifier;
using Newtonsoft.Json.Linq;

namespace Dalvabex.Client.Infrastructure.ProtectionService
{
    public class ProtectionServiceStatus
    {
        private readonly Dictionary<string, Action<object, object>> _changed;

        public ProtectionServiceStatus()
        {
        }

        internal ProtectionServiceStatus(ProtectionServiceEventing eventing)
        {
            _changed = new Dictionary<string, Action<object, object>>
            {
                { nameof(CatalogSummary), (value, previous) => CatalogSummaryChanged?.Invoke((CatalogSummary)value) },
                { nameof(ClientCodeUpdate), (value, previous) => ClientCodeUpdateChanged?.Invoke((ClientCodeUpdate)value) },
                { nameof(CurrentActivity), (value, previous) => CurrentActivityChanged?.Invoke((CurrentActivity)value) },
                { nameof(CurrentFileBeingProcessed), (value, previous) => CurrentFileBeingProcessedChanged?.Invoke((FileProcessingInformation)value) },
                { nameof(CurrentMessageSummary), (value, previous) => CurrentMessageSummaryChanged?.Invoke(this, EventArgs.Empty) },
                { nameof(CurrentRestoreFileBeingProcessed), (value, previous) => CurrentRestoreFileBeingProcessedChanged?.Invoke((RestoreFileProcessingInformation)value) },
                { nameof(CurrentUserNotificationEvents), (value, previous) => eventing.RaiseUserNotificationEvents((UserNotificationEventType)value) },
                { nameof(CurrentVaultEraseProcessingInformation), (value, previous) => VaultEraseProcessingInformationChanged?.Invoke((VaultEraseProcessingInformation)value) },
                { nameof(DeviceId), (value, previous) => DeviceIdChanged?.Invoke(this, EventArgs.Empty) },
                { nameof(DeviceLevelIssues), (value, previous) => DeviceLevelIssuesChanged?.Invoke((DeviceLevelIssues)value) },
                { nameof(DownloadProcessingInformation), (value, previous) => DownloadProcessingInformationChanged?.Invoke((TransferProcessingInformation)value) },
                { nameof(FileProcessingState), (value, previous) => FileProcessingStateChanged?.Invoke((ProcessingState)value, (ProcessingState)previous) },
                { nameof(IssueSummary), (value, previous) => IssueSummaryChanged?.Invoke((IssueSummary)value) },
                { nameof(LastCompleteBackupTimeUtc), (value, previous) => LastCompleteBackupTimeChanged?.Invoke((DateTime)value) },
                { nameof(LocalDeviceState), (value, previous) => LocalDeviceStateChanged?.Invoke((LocalDeviceState)value, (LocalDeviceState)previous) },
                { nameof(NumberOfFilesRequiringProcessing), (value, previous) => FilesRequiringProcessingCountChanged?.Invoke((int)value) },
                { nameof(RestoreProcessingState), (value, previous) => RestoreProcessingStateChanged?.Invoke((ProcessingState)value, (ProcessingState)previous) },
                { nameof(ScannerContext), (value, previous) => ScannerContextChanged?.Invoke((ScannerContext)value) },
                { nameof(ScannerProcessingState), (value, previous) => ScannerProcessingStateChanged?.Invoke((ProcessingState)value, (ProcessingState)previous) },
                { nameof(UploadProcessingInformation), (value, previous) => UploadProcessingInformationChanged?.Invoke((TransferProcessingInformation)value) },
                { nameof(VaultServerState), (value, previous) => VaultServerStateChanged?.Invoke((VaultServerState)value, (VaultServerState)previous) },
                { nameof(VaultServerStateMessage), (value, previous) => VaultServerStateMessageChanged?.Invoke((string)value, (string)previous) }
            };
        }

        public event Action<CatalogSummary> CatalogSummaryChanged;
        public event Action<ClientCodeUpdate> ClientCodeUpdateChanged;
        public event Action<CurrentActivity> CurrentActivityChanged;
        public event Action<FileProcessingInformation> CurrentFileBeingProcessedChanged;
        public event EventHandler CurrentMessageSummaryChanged;
        public event EventHandler DeviceIdChanged;
        public event Action<RestoreFileProcessingInformation> CurrentRestoreFileBeingProcessedChanged;
        public event Action<DeviceLevelIssues> DeviceLevelIssuesChanged;
        public event Action<TransferProcessingInformation> DownloadProcessingInformationChanged;
        public event Action<ProcessingState, ProcessingState> FileProcessingStateChanged;
        public event Action<int> FilesRequiringProcessingCountChanged;
        public event Action<IssueSummary> IssueSummaryChanged;
        public event Action<DateTime> LastCompleteBackupTimeChanged;
        public event Action<LocalDeviceState, LocalDeviceState> LocalDeviceStateChanged;
        public event Action<ProcessingState, ProcessingState> RestoreProcessingStateChanged;
        public event Action<ScannerContext> ScannerContextChanged;
        public event Action<ProcessingState, ProcessingState> ScannerProcessingStateChanged;
        public event Action<TransferProcessingInformation> UploadProcessingInformationChanged;
        public event Action<VaultEraseProcessingInformation> VaultEraseProcessingInformationChanged;
        public event Action<VaultServerState, VaultServerState> VaultServerStateChanged;
        public event Action<string, string> VaultServerStateMessageChanged;

        public CatalogSummary CatalogSummary { get; set; } = new CatalogSummary();
        public ClientCodeUpdate ClientCodeUpdate { get; set; } = new ClientCodeUpdate();
        public CurrentActivity CurrentActivity { get; set; } = new CurrentActivity();
        public FileProcessingInformation CurrentFileBeingProcessed { get; set; } = new FileProcessingInformation();
        public MessageSummary CurrentMessageSummary { get; set; } = new MessageSummary();
        public RestoreFileProcessingInformation CurrentRestoreFileBeingProcessed { get; set; } = new RestoreFileProcessingInformation();
        public UserNotificationEventType CurrentUserNotificationEvents { get; set; }
        public VaultEraseProcessingInformation CurrentVaultEraseProcessingInformation { get; set; } = new VaultEraseProcessingInformation();
        public string DeviceId { get; set; }
        public DeviceLevelIssues DeviceLevelIssues { get; set; }
        public TransferProcessingInformation DownloadProcessingInformation { get; set; } = new TransferProcessingInformation();
        public ProcessingState FileProcessingState { get; set; }
        public IssueSummary IssueSummary { get; set; } = new IssueSummary();
        public DateTime LastCompleteBackupTimeUtc { get; set; }
        public LocalDeviceState LocalDeviceState { get; set; }
        public int NumberOfFilesRequiringProcessing { get; set; }
        public ProcessingState RestoreProcessingState { get; set; }
        public ScannerContext ScannerContext { get; set; } = new ScannerContext();
        public ProcessingState ScannerProcessingState { get; set; }
        public TransferProcessingInformation UploadProcessingInformation { get; set; } = new TransferProcessingInformation();
        public ProcessingState VaultEraseProcessingState { get; set; }
        public bool VaultIsOnline { get; set; }
        public VaultServerState VaultServerState { get; set; }
        public string VaultServerStateMessage { get; set; }

        /// <summary>
        /// Takes the values of a snapshot that differ from the held ones, then raises their events in
        /// the order of the properties, so that a handler reads the whole new snapshot.
        /// </summary>
        internal void Apply(JObject snapshot)
        {
            var raised = new List<Action>();
            foreach (var property in typeof(ProtectionServiceStatus).GetProperties())
            {
                JToken token = snapshot[property.Name];
                if (token == null)
                {
                    continue;
                }
                object previous = property.GetValue(this);
                object value = token.ToObject(property.PropertyType, ServiceMessage.Serializer);
                if (JToken.DeepEquals(ServiceMessage.ToToken(value), ServiceMessage.ToToken(previous)))
                {
                    continue;
                }
                property.SetValue(this, value);
                if (_changed.TryGetValue(property.Name, out Action<object, object> raise))
                {
                    raised.Add(() => raise(value, previous));
                }
            }
            raised.ForEach(raise => raise());
        }
    }
}
