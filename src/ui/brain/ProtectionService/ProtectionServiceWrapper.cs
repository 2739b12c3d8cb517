/*
 * Connects the UI to the protection service at a network endpoint read from configuration, and
 * passes its status and events on to an attached brain. The constructor builds a
 * ProtectionServiceCommunication, starts it, keeps its client status object and subscribes private
 * handlers both to that object and to its Eventing source. Status properties read straight through
 * to the kept object. Command methods hand their arguments to the matching sub-object of the
 * communication object. The change handlers wrap a call on the brain in their own logging scope
 * and drop events until SetBrain has been called. A static flag and wait handle track whether the
 * service is connected.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using Dalvabex.API;
using Dalvabex.Client.Infrastructure;
using Dalvabex.Client.Infrastructure.Configuration;
using Dalvabex.Client.Infrastructure.Encryption;
using Dalvabex.Client.Infrastructure.Notifier;
using Dalvabex.Client.Infrastructure.ProtectionService;
using Dalvabex.Common.Infrastructure;
using Dalvabex.Common.Infrastructure.Configuration;
using Dalvabex.Common.Infrastructure.Messaging;
using Dalvabex.Common.Infrastructure.Messaging.Restore;
using PolicyChangedEventHandler = Dalvabex.API.PolicyChangedEventHandler;

namespace ui.brain.ProtectionService
{
    /// <summary>
    /// Implements IProtectionService by delegation. Reads go to the status object kept by the
    /// constructor or to the Eventing source, commands go to the communication object, and
    /// notifications come back through handlers that forward to the brain. The class adds no
    /// caching or queuing of its own, except the connectivity flag and wait handle.
    /// </summary>
    public class ProtectionServiceWrapper : IProtectionService
    {
        /// <summary>
        /// Starts unsignalled, is Set when the service reports Connected and is Reset on a closed,
        /// disposed or never-established connection. Because it is a ManualResetEvent, every waiter
        /// is released while it stays set, not just one. It is static, so all instances of the
        /// wrapper share one handle, and any instance's connectivity handler changes it.
        /// </summary>
        private static readonly ManualResetEvent _serverOnlineEvent = new ManualResetEvent(false);

        /// <summary>
        /// Static and shared like the wait handle, and changed at the same two points in the
        /// connectivity switch. Statuses that the switch does not list leave it at its last value.
        /// </summary>
        private static bool _protectionServiceOnline;

        /// <summary>
        /// Proxy to the protection service.
        /// </summary>
        private ProtectionServiceCommunication _protectionService;

        /// <summary>
        /// Taken from the communication object once, after Start, and never replaced. Every
        /// status-backed property and most change subscriptions go through this one reference, so
        /// the properties always show whatever that object holds now.
        /// </summary>
        private ProtectionServiceStatus _protectionServiceStatus;

        /// <summary>
        /// Null until SetBrain is called. Each forwarding handler checks it on every event, so
        /// events raised before a brain is attached are lost, not buffered.
        /// </summary>
        private brain.Brains.IBrain _brain;

        /// <summary>
        /// Lets callers block until the service has reported Connected. The handle is returned as
        /// itself, not wrapped, so a caller holds the same shared static instance that the
        /// connectivity handler sets and resets.
        /// </summary>
        public EventWaitHandle ServerOnlineEvent { get { return _serverOnlineEvent; } }

        /// <summary>
        /// Reflects only the last status handled by the connectivity switch. It does not probe the
        /// service; it starts false until a Connected status arrives.
        /// </summary>
        public bool ProtectionServiceOnline { get { return _protectionServiceOnline; } }

        public DeviceHasBeenProvisionedOutput DeviceHasBeenProvisionedOutput { get; set; }

        /// <summary>
        /// Like the other single-expression getters here, it reads the value from the kept status
        /// object on each access and stores nothing in the wrapper.
        /// </summary>
        public CatalogSummary CatalogSummary { get { return _protectionServiceStatus.CatalogSummary; } }

        public ClientCodeUpdate ClientCodeUpdate { get { return _protectionServiceStatus.ClientCodeUpdate; } }

        public CurrentActivity CurrentActivity { get { return _protectionServiceStatus.CurrentActivity; } }

        public CurrentClientStatus CurrentClientStatus
        {
            get
            {
                // Each read builds a new CurrentClientStatus and fills five members from the
                // status object at that moment. Later changes to the status object are not seen by
                // an instance that was already returned.
                return new CurrentClientStatus
                {                    
                    CurrentVaultEraseProcessingInformation = _protectionServiceStatus.CurrentVaultEraseProcessingInformation,
                    DeviceId = _protectionServiceStatus.DeviceId,
                    RestoreProcessingState = _protectionServiceStatus.RestoreProcessingState,
                    VaultEraseProcessingState = _protectionServiceStatus.VaultEraseProcessingState,
                    VaultIsOnline = _protectionServiceStatus.VaultIsOnline
                };
            }
        }

        public TransferProcessingInformation DownloadProcessingInformation { get { return _protectionServiceStatus.DownloadProcessingInformation; } }

        public FileProcessingInformation CurrentFileBeingProcessed { get { return _protectionServiceStatus.CurrentFileBeingProcessed; } }

        public MessageSummary CurrentMessageSummary { get { return _protectionServiceStatus.CurrentMessageSummary; } }

        /// <summary>
        /// Comes from the Eventing source, not the status object, like ConnectivityStatus. It is
        /// the same string the NotificatonDefinitionsChanged handler receives when it changes.
        /// </summary>
        public string CurrentNotificationDefinitions { get { return _protectionService.Eventing.CurrentNotificationDefinitions; } }

        public RestoreFileProcessingInformation CurrentRestoreFileBeingProcessed { get { return _protectionServiceStatus.CurrentRestoreFileBeingProcessed; } }

        /// <summary>
        /// This one and EstimatedTransferBytesRemaining and UploadTransferStatus reach one level
        /// deeper, into the status object's UploadProcessingInformation. All three therefore
        /// describe uploads only; download figures are on DownloadProcessingInformation.
        /// </summary>
        public double CurrentTransferSpeedBytesPerSecond { get { return _protectionServiceStatus.UploadProcessingInformation.CurrentTransferSpeedBytesPerSecond; } }

        public UserNotificationEventType CurrentUserNotificationEvents { get { return _protectionServiceStatus.CurrentUserNotificationEvents; } }

        public DeviceLevelIssues DeviceLevelIssues { get { return _protectionServiceStatus.DeviceLevelIssues; } }

        public long EstimatedTransferBytesRemaining { get { return _protectionServiceStatus.UploadProcessingInformation.EstimatedTransferBytesRemaining; } }

        public IssueSummary IssueSummary { get { return _protectionServiceStatus.IssueSummary; } }

        /// <summary>
        /// Read on demand; the LastCompleteBackupTimeChanged handler delivers the same kind of
        /// value to the brain when the status object reports a change.
        /// </summary>
        public DateTime LastCompleteBackupTimeUtc { get { return _protectionServiceStatus.LastCompleteBackupTimeUtc; } }

        public LocalDeviceState LocalDeviceState { get { return _protectionServiceStatus.LocalDeviceState; } }

        public int NumberOfFilesRequiringProcessing { get { return _protectionServiceStatus.NumberOfFilesRequiringProcessing; } }

        public TransferStatus UploadTransferStatus { get { return _protectionServiceStatus.UploadProcessingInformation.TransferStatus; } }

        public MessageConnectivityStatus ConnectivityStatus
        {
            get
            {
                // Reads the communication object's current status each time.
                // ProtectionServiceOnline, by contrast, is the wrapper's own flag, set only for
                // the statuses the switch handles.
                return _protectionService.Eventing.ProtectionServiceConnectivityStatus;
            }
        }

        public SynchronizationContext SynchronizationContext
        {
            set
            {
                // Write-only. The value goes straight to the communication object and the wrapper
                // keeps no copy, so setting it again replaces what the communication object holds.
                _protectionService.SynchronizationContext = value;
            }
        }

        public ScannerContext ScannerContext { get { return _protectionServiceStatus.ScannerContext; } }

        /// <summary>
        /// Returns the same UploadProcessingInformation object that the three upload-specific
        /// getters read through.
        /// </summary>
        public TransferProcessingInformation TransferProcessingInformation { get { return _protectionServiceStatus.UploadProcessingInformation; } }

        public bool VaultIsOnline { get { return _protectionServiceStatus.VaultIsOnline; } }

        public VaultServerState VaultServerState { get { return _protectionServiceStatus.VaultServerState; } }

        public string VaultServerStateMessage { get { return _protectionServiceStatus.VaultServerStateMessage; } }

        

        public ProcessingState VaultEraseProcessingState { get { return _protectionServiceStatus.VaultEraseProcessingState; } }

        /// <summary>
        /// Constructor
        /// </summary>
        public ProtectionServiceWrapper(LoggingContext loggingContext)
        {

            // The third argument is a default settings instance for GetConfiguration. Both the
            // address and the port used below come from the settings object this call returns.
            DCProtectClientSettings clientSettings = DalvabexConfiguration.GetConfiguration("Application", "Settings", new DCProtectClientSettings());
            // IPAddress.Parse accepts only a literal IPv4 or IPv6 address, not a host name, and
            // throws a FormatException on anything else. A bad configured value therefore fails
            // the constructor before any connection is attempted.
            var ipEndpoint = new IPEndPoint(
                IPAddress.Parse(clientSettings.ProtectionServiceIPAddress),
                clientSettings.ProtectionServicePort);
            // The constructor builds the communication object but does not start it; Start comes
            // below, after the first Eventing handlers are attached.
            _protectionService = new ProtectionServiceCommunication(loggingContext, ipEndpoint, 5000, true);

            // Subscribed before Start, so a status change raised while Start runs already reaches
            // this handler and the static flag. This handler is attached before
            // ProtectionServiceConnectivityStatusChanged further down, and a multicast event calls
            // its handlers in subscription order. The flag and wait handle are therefore updated
            // before the brain hears of the same status.
            _protectionService.Eventing.ProtectionServiceConnectivityStatusChanged += ProtectionServiceCommunication_ProtectionServiceConnectivityStatusChanged;
            _protectionService.Eventing.HeartBeatEvent += HeartBeatEvent;
            _protectionService.Eventing.PolicyChangedEvent += PolicyChangedEvent;
            // Must run before the next line reads Status.CurrentClientStatus, which becomes the
            // kept status object. Every status-object subscription below depends on that
            // reference, so they all come after Start.
            _protectionService.Start(loggingContext, EventType.DCProtectUINotifications, "DCProtect", UserProcessContext.NT_AUTHORITY_SYSTEM);
            // Any change the status object raises before the following subscriptions exist is not
            // forwarded. The getters still return its current values.
            _protectionServiceStatus = _protectionService.Status.CurrentClientStatus;
            // From here the list mixes two sources. Lines on the status object subscribe to
            // _protectionServiceStatus; lines on Eventing subscribe to the communication object's
            // event source. Each private handler is attached to exactly one event.
            _protectionServiceStatus.CatalogSummaryChanged += CatalogSummaryChanged;
            _protectionServiceStatus.ClientCodeUpdateChanged += ClientCodeUpdateChanged;
            _protectionServiceStatus.CurrentActivityChanged += CurrentActivityChanged;
            _protectionServiceStatus.CurrentFileBeingProcessedChanged += CurrentFileBeingProcessedChanged;
            _protectionServiceStatus.CurrentMessageSummaryChanged += CurrentMessageSummaryChanged;
            // One of the four Eventing subscriptions placed among the status-object ones. The
            // others are JobInformationEvent, NewActivity and NotificatonDefinitionsChanged.
            _protectionService.Eventing.CurrentUserNotificationEvents += CurrentUserNotificationEventsChanged;
            _protectionServiceStatus.DeviceIdChanged += DeviceIdChanged;
            _protectionServiceStatus.CurrentRestoreFileBeingProcessedChanged += CurrentRestoreFileBeingProcessedChanged;
            _protectionServiceStatus.DeviceLevelIssuesChanged += DeviceLevelIssuesChanged;
            _protectionServiceStatus.DownloadProcessingInformationChanged += DownloadProcessingInformationChanged;
            _protectionServiceStatus.FileProcessingStateChanged += FileProcessingStateChanged;
            _protectionServiceStatus.FilesRequiringProcessingCountChanged += FilesRequiringProcessingCountChanged;
            _protectionServiceStatus.IssueSummaryChanged += IssueSummaryChanged;
            _protectionService.Eventing.JobInformationEvent += JobInformationEvent;
            _protectionServiceStatus.LastCompleteBackupTimeChanged += LastCompleteBackupTimeChanged;
            _protectionServiceStatus.LocalDeviceStateChanged += LocalDeviceStateChanged;
            _protectionService.Eventing.NewActivity += OnNewActivity;
            _protectionService.Eventing.NotificatonDefinitionsChanged += NotificatonDefinitionsChanged;
            // A second handler on the same connectivity event as the one attached above. This one
            // forwards to the brain, while the first keeps the static flag and wait handle, so
            // both run on every status change.
            _protectionService.Eventing.ProtectionServiceConnectivityStatusChanged += ProtectionServiceConnectivityStatusChanged;
            _protectionServiceStatus.RestoreProcessingStateChanged += RestoreProcessingStateChanged;
            _protectionServiceStatus.ScannerContextChanged += ScannerContextChanged;
            _protectionServiceStatus.ScannerProcessingStateChanged += ScannerProcessingStateChanged;
            _protectionServiceStatus.UploadProcessingInformationChanged += UploadProcessingInformationChanged;
            _protectionServiceStatus.VaultEraseProcessingInformationChanged += VaultEraseProcessingInformationChanged;
            _protectionServiceStatus.VaultServerStateChanged += VaultServerStateChanged;
            _protectionServiceStatus.VaultServerStateMessageChanged += VaultServerStateMessageChanged;
        }

        /// <summary>
        /// Can be called at any time after construction and replaces any earlier brain. Passing
        /// null stops all forwarding, because every handler checks the field before calling it.
        /// </summary>
        public void SetBrain(brain.Brains.IBrain brain)
        {
            _brain = brain;
        }

        private void ProtectionServiceCommunication_ProtectionServiceConnectivityStatusChanged(MessageConnectivityStatus connectivityStatus)
        {            
            // Only Connected and the three disconnect-like statuses are handled. Any other status
            // leaves both the flag and the wait handle as they were.
            switch (connectivityStatus)
            {
                // The flag is written before the event is Set, so a thread released by the wait
                // handle already sees ProtectionServiceOnline as true.
                case MessageConnectivityStatus.Connected:
                    _protectionServiceOnline = true;
                    _serverOnlineEvent.Set();
                    return;
                // All three of these statuses take the same path: the flag is cleared and the
                // handle is Reset, so later waiters block until the next Connected.
                case MessageConnectivityStatus.ConnectionDisposed:
                case MessageConnectivityStatus.ConnectionClosed:
                case MessageConnectivityStatus.ConnectionNotEstablished:
                    _protectionServiceOnline = false;
                    _serverOnlineEvent.Reset();
                    return;
            }
        }

        private void PolicyChangedEvent()
        {
            // This handler does not pass the policy on to the brain itself. It asks
            // UserPolicySettings to refresh and lets ProcessPolicySetChange, given below as the
            // callback, forward the result.
            var context = new LoggingContext(false, "[HybridAppCommunication]", "Policy changed callback");
            // The last argument, null, is the refresh call's own user-state value.
            UserPolicySettings.ResfreshInstance(context, new RefreshUserPolicySettingListHandler(ProcessPolicySetChange), null);
        }

        /// <summary>
        /// Static, so it touches no instance state. It only writes a log entry and tells the brain
        /// nothing.
        /// </summary>
        private static void HeartBeatEvent()
        {
            using (var methodLogging = new MethodLogging(new LoggingContext(false, "[HybridAppCommunication]", "Heartbeat event callback"), "ProtectionServiceWrapper.HeartBeatEvent"))
            {
                // The text is built only when the method's log level is Diagnostic, so at other
                // levels a heartbeat costs no string building.
                if (methodLogging.MethodLogLevel == LogLevel.Diagnostic)
                {
                    var heartBeatDateTime = new StringBuilder();
                    heartBeatDateTime.Append("Heart Beat: ");
                    // Uses local time and the current culture's default format, unlike the UTC
                    // time that LastCompleteBackupTimeUtc exposes.
                    heartBeatDateTime.Append(DateTime.Now.ToString());
                    heartBeatDateTime.AppendLine();

                    methodLogging.Log(LogLevel.Diagnostic, heartBeatDateTime.ToString());
                }
            }
        }

        /// <summary>
        /// Refresh callback for PolicyChangedEvent. It forwards the updated flag, the refreshed
        /// list and userState unchanged to the brain, once one is attached, under a new logging
        /// context.
        /// </summary>
        private void ProcessPolicySetChange(bool updated, UserPolicySettingList userPolicySettingsList, object userState)
        {
            var loggingContext = new LoggingContext(false, "[HybridAppCommunication]", "Process Policy Set Change");
            // Unlike the handlers in the event region, this call has no try/catch, so an exception
            // from the brain goes back to whatever invoked the refresh callback.
            if (_brain != null)
            {
                _brain.OnProcessPolicySetChange(loggingContext, updated, userPolicySettingsList, userState);
            }
        }

        #region ProtectionService Wrapper Property/Method implementations

        #region Methods

        /// <summary>
        /// Results of this and the other command methods come back only through the completion
        /// handler. The wrapper returns nothing itself and does not keep the outcome.
        /// </summary>
        public void GetActivationInformation(LoggingContext context, ActivationIdentity activationIdentity, CommandCompletedHandler<ActivationIdentity, ActivationInformation> getActivationInformationCompletedHandler, object userState)
        {
             _protectionService.Activation.GetActivationInformation(context, activationIdentity, getActivationInformationCompletedHandler, null);
        }

        /// <summary>
        /// Shutdown is left entirely to the communication object, which is given the caller's wait
        /// limit in milliseconds. The static flag and wait handle are not changed here.
        /// </summary>
        public void Dispose(LoggingContext loggingContext, int timeWillingToWaitMs)
        {
            _protectionService.Dispose(loggingContext, timeWillingToWaitMs);
        }

        /// <summary>
        /// Like most of the methods below, it passes context, input, handler and userState to the
        /// sub-object unchanged. The caller's userState therefore comes back with the completion.
        /// </summary>
        public void ForceAScanToBeScheduledImmediately(LoggingContext context, CommandCompletedHandler<EmptyMessage, SimpleStringMessage> forceAScanToBeScheduledImmediatelyCompleted, object userState)
        {
            _protectionService.Jobs.ForceAScanToBeScheduledImmediately(context, forceAScanToBeScheduledImmediatelyCompleted, userState);
        }

        public void ActivateDevice(LoggingContext context, ActivationInput activationInput, CommandCompletedHandler<ActivationInput, ActivationOutcome> activateDeviceCompletedHandler, object userState)
        {
             _protectionService.Activation.ActivateDevice(context, activationInput, activateDeviceCompletedHandler, null);
        }

        public void CancelJob(LoggingContext context, IdentityMessage jobIdentity, CommandCompletedHandler<IdentityMessage, SimpleStringMessage> cancelJobCompleted, object userState)
        {
            _protectionService.Jobs.CancelJob(context, jobIdentity, cancelJobCompleted, userState);
        }

        public void CommitJobForProcessing(LoggingContext context, IdentityMessage jobIdentity, CommandCompletedHandler<IdentityMessage, SimpleStringMessage> commitJobForProcessingCompleted, object userState)
        {
            _protectionService.Jobs.CommitJobForProcessing(context, jobIdentity, commitJobForProcessingCompleted, userState);
        }

        /// <summary>
        /// The output reaches only the supplied handler. This method does not store it in the
        /// DeviceHasBeenProvisionedOutput property.
        /// </summary>
        public void DeviceHasBeenProvisioned(LoggingContext context, DeviceHasBeenProvisionedInput input, CommandCompletedHandler<DeviceHasBeenProvisionedInput, DeviceHasBeenProvisionedOutput> deviceHasBeenProvisionedCompletedHandler, object userState)
        {
            _protectionService.Activation.DeviceHasBeenProvisioned(context, input, deviceHasBeenProvisionedCompletedHandler, userState);
        }

        /// <summary>
        /// The output type here is the same one InitializeEncryption takes as currentState.
        /// </summary>
        public void GetAtRestEncryptionInitState(LoggingContext context, EmptyMessage input,
            CommandCompletedHandler<EmptyMessage, GetAtRestEncryptionStateOutput> GetAtRestEncryptionCompletedHandler,
            object userState)
        {
            _protectionService.AtRestEncryptionAPI.GetAtRestEncryptionInitState(context, input, GetAtRestEncryptionCompletedHandler, userState);
        }

        /// <summary>
        /// This and the other UserPolicy methods go to the communication object's UserPolicy
        /// sub-object. The method names on the wrapper and on the sub-object do not always match,
        /// such as GetUserPolicySettings and GetUserSettings.
        /// </summary>
        public void GetUserPolicyConfiguration(LoggingContext context, GetConfigurationInput getConfigurationInput, CommandCompletedHandler<GetConfigurationInput, GetConfigurationOutput> getConfigurationCompletedhandler, object userState)
        {
            _protectionService.UserPolicy.GetConfiguration(context, getConfigurationInput, getConfigurationCompletedhandler, userState);
        }

        public void GetUserPolicySettings(LoggingContext context, GetUserPolicySettingInput getSettingInput, CommandCompletedHandler<GetUserPolicySettingInput, UserPolicySettingList> getUserPolicySettingCompletedHandler, object userState)
        {
            _protectionService.UserPolicy.GetUserSettings(context, getSettingInput, getUserPolicySettingCompletedHandler, userState);
        }

        public void LoadCatalogLocationChildren(LoggingContext context, CatalogLocationQuery query, CommandCompletedHandler<CatalogLocationQuery, CatalogLocationList> catalogReadCompletedHandler, object userState)
        {
            _protectionService.Catalog.LoadCatalogLocationChildren(context, query, catalogReadCompletedHandler, userState);
        }

        public void PerformIssueActions(LoggingContext context, FileIssueActionMessage fileIssueActionMessage, CommandCompletedHandler<FileIssueActionMessage, FileIssueActionResultMessage> performIssueActionsCompletedHandler, object userState)
        {
            _protectionService.Catalog.PerformIssueActions(context, fileIssueActionMessage, performIssueActionsCompletedHandler, userState);
        }
        
        public void UserPolicyProcessingRuleQuery(LoggingContext context, RuleQueryInput ruleQueryInput, CommandCompletedHandler<RuleQueryInput, RuleQueryOutput> processingRuleQueryCompletedhandler, object userState)
        {
            _protectionService.UserPolicy.ProcessingRuleQuery(context, ruleQueryInput, processingRuleQueryCompletedhandler, userState);
        }

        /// <summary>
        /// Takes no input message. The handler's input type is NoInputMessage.
        /// </summary>
        public void UserPolicyGetUserProxy(LoggingContext context, CommandCompletedHandler<NoInputMessage, ProxyContextMessage> getUserProxyCompletedHandler, object userState)
        {
            _protectionService.UserPolicy.GetUserProxy(context, getUserProxyCompletedHandler, userState);
        }

        /// <summary>
        /// The handler is typed on ProxyContextMessage, while the value passed in is a
        /// WebProxyItem, so the request the handler sees is not the caller's object type.
        /// </summary>
        public void UserPolicySetUserProxy(LoggingContext context, WebProxyItem userProxy, CommandCompletedHandler<ProxyContextMessage, SimpleOutputMessage> setUserProxyCompletedHandler, object userState)
        {
            _protectionService.UserPolicy.SetUserProxy(context, userProxy, setUserProxyCompletedHandler, userState);
        }

        public void VerifyServiceCanWriteToLocation(LoggingContext context, VerifyServiceCanWriteToLocationInput verifyServiceCanWriteToLocationInput, CommandCompletedHandler<VerifyServiceCanWriteToLocationInput, VerifyServiceCanWriteToLocationOutput> verifyServiceCanWriteToLocationCompletedHandler, object userState)
        {
            _protectionService.Utility.VerifyServiceCanWriteToLocation(context, verifyServiceCanWriteToLocationInput, verifyServiceCanWriteToLocationCompletedHandler, userState);
        }

        public void GetActivityList(LoggingContext context, ActivityRequestMessage activityRequestMessage, CommandCompletedHandler<ActivityRequestMessage, ActivityMessage> getActivityCompleted, object userState)
        {
            _protectionService.Jobs.GetActivityList(context, activityRequestMessage, getActivityCompleted, userState);
        }

        public void GetBackupActivityFileList(LoggingContext context, JobFileListQuery fileListQuery, CommandCompletedHandler<JobFileListQuery, FileProcessingJobListMessage> getBackupActivityFileListCompleted, object userState)
        {
            _protectionService.Jobs.GetBackupActivityFileList(context, fileListQuery, getBackupActivityFileListCompleted, userState);
        }

        public void GetFileIssueList(LoggingContext context, IssueListQuery query, CommandCompletedHandler<IssueListQuery, IssueListMessage> getFileIssueListCompletedHandler, object userState)
        {
            _protectionService.Catalog.GetFileIssueList(context, query, getFileIssueListCompletedHandler, userState);
        }

        public void GetRestoreJobFileList(LoggingContext context, JobFileListQuery fileListQuery, CommandCompletedHandler<JobFileListQuery, RestoreJobListMessage> getRestoreJobFileListCompleted, object userState)
        {
            _protectionService.Jobs.GetRestoreJobFileList(context, fileListQuery, getRestoreJobFileListCompleted, userState);
        }

        public void GetVaultEraseJobFileList(LoggingContext context, JobFileListQuery fileListQuery, CommandCompletedHandler<JobFileListQuery, VaultEraseJobListMessage> getVaultEraseJobFileListCompleted, object userState)
        {
            _protectionService.Jobs.GetVaultEraseJobFileList(context, fileListQuery, getVaultEraseJobFileListCompleted, userState);
        }

        /// <summary>
        /// The only method here that works through a helper, not a sub-object. It hands the whole
        /// communication object to the helper, together with the state the caller already obtained.
        /// </summary>
        public void InitializeEncryption(LoggingContext context, GetAtRestEncryptionStateOutput currentState)
        {
            // A new helper is created on every call, so nothing is kept between calls.
            var eFS = new EfsClientSideHelper();
            eFS.InitializeEncryption(context, _protectionService, currentState);
        }

        public void SaveUserPolicyConfiguration(LoggingContext context, SaveConfigurationInput saveConfigurationInput, CommandCompletedHandler<SaveConfigurationInput, SaveConfigurationOutput> saveConfigurationCompletedhandler, object userState)
        {
            _protectionService.UserPolicy.SaveConfiguration(context, saveConfigurationInput, saveConfigurationCompletedhandler, userState);
        }

        public void SaveUserSettings(LoggingContext context, UserPolicySettingList userPolicySettingList, CommandCompletedHandler<UserPolicySettingList, SimpleStringMessage> saveUserPolicySettingCompletedHandler, object userState)
        {
            _protectionService.UserPolicy.SaveUserSettings(context, userPolicySettingList, saveUserPolicySettingCompletedHandler, userState);
        }

        public void SearchCatalog(LoggingContext context, CatalogSearchQuery query, CommandCompletedHandler<CatalogSearchQuery, CatalogLocationList> catalogSearchCompletedhandler, object userState)
        {
            _protectionService.Catalog.SearchCatalog(context, query, catalogSearchCompletedhandler, userState);
        }

        /// <summary>
        /// Restore and vault-erase requests share the RestoreOrVaultEraseRequest type. Which
        /// operation runs depends only on which of the two methods is called.
        /// </summary>
        public void SubmitRestoreRequest(LoggingContext context, RestoreOrVaultEraseRequest restoreRequest, CommandCompletedHandler<RestoreOrVaultEraseRequest, SubmissionResult> restoreRequestCompletedHandler, object userState)
        {
            _protectionService.Jobs.SubmitRestoreRequest(context, restoreRequest, restoreRequestCompletedHandler, userState);
        }

        public void SubmitVaultEraseRequest(LoggingContext context, RestoreOrVaultEraseRequest vaultEraseRequest, CommandCompletedHandler<RestoreOrVaultEraseRequest, SubmissionResult> vaultEraseRequestCompletedHandler, object userState)
        {
            _protectionService.Jobs.SubmitVaultEraseRequest(context, vaultEraseRequest, vaultEraseRequestCompletedHandler, userState);
        }

        #endregion

        #endregion

        #region ProtectionClientEventHandlers

        /// <summary>
        /// Every handler in this region follows the same shape. It creates a logging context and
        /// method scope, calls the matching brain method only if a brain is set, and catches and
        /// logs any exception as a warning so it does not return to the status object or Eventing
        /// source that raised the event.
        /// </summary>
        private void LastCompleteBackupTimeChanged(DateTime dateTime)
        {
            // The same context is given both to the method logging scope and to the brain, so the
            // brain's logging falls under this handler's context.
            var loggingContext = new LoggingContext(true, "[HybridAppCommunication]", "Last Complete Backup Time Changed");
            // The using statement's body is the whole try/catch, so the logging scope is still
            // open when an exception is logged and is disposed only after the catch ends.
            using (var methodLogging = new MethodLogging(loggingContext, "ProtectionServiceWrapper.LastCompleteBackupTimeChanged"))
                try
                {
                    // Without a brain the event is simply ignored. A later SetBrain does not
                    // replay it.
                    if (_brain != null)
                    {
                        _brain.OnLastCompleteBackupTimeChanged(loggingContext, dateTime);
                    }
                }
                catch (Exception ex)
                {
                    // The message text names the method under a different name. The exception is
                    // still logged at Warning level.
                    methodLogging.LogException(LogLevel.Warning, "Unexpected exception in _ProtectionServiceStatus_LastCompleteBackupTimeChanged",
                                    ex);
                }            
        }

        /// <summary>
        /// Passes both the new and the previous state on, so the brain can react to a transition,
        /// not just to the current value.
        /// </summary>
        private void FileProcessingStateChanged(ProcessingState currentState, ProcessingState previousState)
        {
            var loggingContext = new LoggingContext(true, "[HybridAppCommunication]", "File Processing State Changed");
            using (var methodLogging = new MethodLogging(loggingContext, "ProtectionServiceWrapper.FileProcessingStateChanged"))
                try
                {
                    if (_brain != null)
                    {
                        _brain.OnFileProcessingStateChanged(loggingContext, currentState, previousState);
                    }
                }
                catch (Exception ex)
                {
                    // Logs the exception without a message text, as the scanner, code-update,
                    // current-file, message-summary, notification and restore-file handlers also
                    // do.
                    methodLogging.LogException(LogLevel.Warning, ex);
                }
        }

        /// <summary>
        /// Passes on the new ScannerContext object, the same value the ScannerContext property
        /// returns from the status object.
        /// </summary>
        private void ScannerContextChanged(ScannerContext scannerContext)
        {
            var loggingContext = new LoggingContext(true, "[HybridAppCommunication]", "Scanner Context Changed");
            using (var methodLogging = new MethodLogging(loggingContext, "ProtectionServiceWrapper.ScannerContextChanged"))
                try
                {
                    if (_brain != null)
                    {
                        _brain.OnScannerContextChanged(loggingContext, scannerContext);
                    }
                }
                catch (Exception ex)
                {
                    methodLogging.LogException(LogLevel.Warning, ex);
                }
        }

        /// <summary>
        /// Forwards the new ClientCodeUpdate value as received.
        /// </summary>
        private void ClientCodeUpdateChanged(ClientCodeUpdate clientCodeUpdate)
        {
            var loggingContext = new LoggingContext(true, "[HybridAppCommunication]", "Client Code Update Changed");
            using (var methodLogging = new MethodLogging(loggingContext, "ProtectionServiceWrapper.ClientCodeUpdateChanged"))
                try
                {
                    if (_brain != null)
                    {
                        _brain.OnClientCodeUpdateChanged(loggingContext, clientCodeUpdate);
                    }
                }
                catch (Exception ex)
                {
                    methodLogging.LogException(LogLevel.Warning, ex);
                }
        }

        /// <summary>
        /// Passes on the backup-side file information. Restore files have their own handler further
        /// down.
        /// </summary>
        private void CurrentFileBeingProcessedChanged(FileProcessingInformation fileProcessingInformation)
        {
            var loggingContext = new LoggingContext(true, "[HybridAppCommunication]", "Current File Being Processed Changed");
            using (var methodLogging = new MethodLogging(loggingContext, "ProtectionServiceWrapper.CurrentFileBeingProcessedChanged"))
                try
                {
                    if (_brain != null)
                    {
                        _brain.OnCurrentFileBeingProcessedChanged(loggingContext, fileProcessingInformation);
                    }
                }
                catch (Exception ex)
                {
                    methodLogging.LogException(LogLevel.Warning, ex);
                }
        }

        /// <summary>
        /// Uses the standard EventHandler signature, but the brain receives only the logging
        /// context. The new summary is not passed on; CurrentMessageSummary returns it from the
        /// status object.
        /// </summary>
        private void CurrentMessageSummaryChanged(object sender, EventArgs e)
        {
            var loggingContext = new LoggingContext(true, "[HybridAppCommunication]", "Current Message Summary Changed");
            using (var methodLogging = new MethodLogging(loggingContext, "ProtectionServiceWrapper.CurrentMessageSummaryChanged"))
                try
                {
                    if(_brain != null)
                    {
                        _brain.OnCurrentMessageSummaryChanged(loggingContext);
                    }
                }
                catch (Exception ex)
                {
                    methodLogging.LogException(LogLevel.Warning, ex);
                }
        }

        /// <summary>
        /// Subscribed on Eventing, not on the status object. The logging names here drop the word
        /// Changed that the method name has.
        /// </summary>
        private void CurrentUserNotificationEventsChanged(UserNotificationEventType eventType)
        {
            var loggingContext = new LoggingContext(true, "[HybridAppCommunication]", "Current User Notification Events");
            using (var methodLogging = new MethodLogging(loggingContext, "ProtectionServiceWrapper.CurrentUserNotificationEvents"))
                try
                {
                    if (_brain != null)
                    {
                        _brain.OnCurrentUserNotificationEvents(loggingContext, eventType);
                    }
                }
                catch (Exception ex)
                {
                    methodLogging.LogException(LogLevel.Warning, ex);
                }
        }

        /// <summary>
        /// The restore counterpart of CurrentFileBeingProcessedChanged, receiving
        /// RestoreFileProcessingInformation.
        /// </summary>
        private void CurrentRestoreFileBeingProcessedChanged(RestoreFileProcessingInformation restoreFileProcessingInformation)
        {
            var loggingContext = new LoggingContext(true, "[HybridAppCommunication]", "Current Restore File Being Processed Changed");
            using (var methodLogging = new MethodLogging(loggingContext, "ProtectionServiceWrapper.CurrentRestoreFileBeingProcessedChanged"))
                try
                {
                    if (_brain != null)
                    {
                        _brain.OnCurrentRestoreFileBeingProcessedChanged(loggingContext, restoreFileProcessingInformation);
                    }
                }
                catch (Exception ex)
                {
                    methodLogging.LogException(LogLevel.Warning, ex);
                }
        }

        /// <summary>
        /// Same current/previous pair as the file and restore processing handlers, for the scanner.
        /// </summary>
        private void ScannerProcessingStateChanged(ProcessingState currentState, ProcessingState previousState)
        {
            var loggingContext = new LoggingContext(true, "[HybridAppCommunication]", "Scanner Processing State Changed");
            using (var methodLogging = new MethodLogging(loggingContext, "ProtectionServiceWrapper.ScannerProcessingStateChanged"))
                try
                {
                    if (_brain != null)
                    {
                        _brain.OnScannerProcessingStateChanged(loggingContext, currentState, previousState);
                    }
                }
                catch (Exception ex)
                {
                    methodLogging.LogException(LogLevel.Warning, ex);
                }
        }

        /// <summary>
        /// Passes on only the new count. The previous value is not supplied.
        /// </summary>
        private void FilesRequiringProcessingCountChanged(int currentCount)
        {
            var loggingContext = new LoggingContext(true, "[HybridAppCommunication]", "Files Requiring Processing Count Changed");
            using (var methodLogging = new MethodLogging(loggingContext, "ProtectionServiceWrapper.FilesRequiringProcessingCountChanged"))
                try
                {
                    if (_brain != null)
                    {
                        _brain.OnFilesRequiringProcessingCountChanged(loggingContext, currentCount);
                    }
                }
                catch (Exception ex)
                {
                    methodLogging.LogException(LogLevel.Warning, "Unexpected exception in _ProtectionServiceStatus_FilesRequiringProcessingCountChanged",
                                    ex);
                }
        }

        /// <summary>
        /// Forwards the IssueSummary object the status object supplies.
        /// </summary>
        private void IssueSummaryChanged(IssueSummary issueSummary)
        {
            var loggingContext = new LoggingContext(true, "[HybridAppCommunication]", "Issue Summary Changed");
            using (var methodLogging = new MethodLogging(loggingContext, "ProtectionServiceWrapper.IssueSummaryChanged"))
                try
                {
                    if(_brain != null)
                    {
                        _brain.OnIssueSummaryChanged(loggingContext, issueSummary);
                    }
                }
                catch (Exception ex)
                {
                    methodLogging.LogException(LogLevel.Warning, "Unexpected exception in IssueSummaryChanged",
                                    ex);
                }
        }

        /// <summary>
        /// Comes from Eventing and has no matching property on the wrapper, so the brain's handler
        /// is the only place this information arrives.
        /// </summary>
        private void JobInformationEvent(JobEventInformation eventInformation)
        {
            var loggingContext = new LoggingContext(true, "[HybridAppCommunication]", "Job Information Event");
            using (var methodLogging = new MethodLogging(loggingContext, "ProtectionServiceWrapper.JobInformationEvent"))
                try
                {
                    if (_brain != null)
                    {
                        _brain.OnJobInformationEvent(loggingContext, eventInformation);
                    }
                }
                catch (Exception ex)
                {
                    methodLogging.LogException(LogLevel.Warning, "Unexpected exception in processing JobInformationEvent",
                                    ex);
                }
        }

        /// <summary>
        /// Forwards the upload information object, the same one behind
        /// TransferProcessingInformation and the three upload-specific getters.
        /// </summary>
        private void UploadProcessingInformationChanged(TransferProcessingInformation uploadProcessingInformation)
        {
            var loggingContext = new LoggingContext(true, "[HybridAppCommunication]", "Upload Processing Information Changed");
            using (var methodLogging = new MethodLogging(loggingContext, "ProtectionServiceWrapper.UploadProcessingInformationChanged"))
                try
                {
                    if (_brain != null)
                    {
                        _brain.OnUploadProcessingInformationChanged(loggingContext, uploadProcessingInformation);
                    }
                }
                catch (Exception ex)
                {
                    methodLogging.LogException(LogLevel.Warning, "Unexpected exception in UploadProcessingInformationChanged",
                                    ex);
                }
        }

        /// <summary>
        /// Forwards VaultEraseProcessingInformation. CurrentClientStatus copies the status object's
        /// CurrentVaultEraseProcessingInformation member into its snapshot.
        /// </summary>
        private void VaultEraseProcessingInformationChanged(VaultEraseProcessingInformation vaultEraseProcessingInformation)
        {
            var loggingContext = new LoggingContext(true, "[HybridAppCommunication]", "Vault Erase Processing Information Changed");
            using (var methodLogging = new MethodLogging(loggingContext, "ProtectionServiceWrapper.VaultEraseProcessingInformationChanged"))
                try
                {
                    if (_brain != null)
                    {
                        _brain.OnVaultEraseProcessingInformationChanged(loggingContext, vaultEraseProcessingInformation);
                    }
                }
                catch (Exception ex)
                {
                    methodLogging.LogException(LogLevel.Warning, "Unexpected exception in VaultEraseProcessingInformationChanged",
                                    ex);
                }
        }

        /// <summary>
        /// Passes both the new and the previous vault server state.
        /// </summary>
        private void VaultServerStateChanged(VaultServerState currentState, VaultServerState previousState)
        {
            var loggingContext = new LoggingContext(true, "[HybridAppCommunication]", "Vault Server State Changed");
            using (var methodLogging = new MethodLogging(loggingContext, "ProtectionServiceWrapper.VaultServerStateChanged"))
                try
                {
                    if (_brain != null)
                    {
                        _brain.OnVaultServerStateChanged(loggingContext, currentState, previousState);
                    }
                }
                catch (Exception ex)
                {
                    methodLogging.LogException(LogLevel.Warning, "Unexpected exception in _ProtectionServiceStatus_VaultServerStateChanged",
                                    ex);
                }
        }

        /// <summary>
        /// Passes both message strings, current first.
        /// </summary>
        private void VaultServerStateMessageChanged(string currentMessage, string previousMessage)
        {
            var loggingContext = new LoggingContext(true, "[HybridAppCommunication]", "Vault Server State Message Changed");
            using (var methodLogging = new MethodLogging(loggingContext, "ProtectionServiceWrapper.VaultServerStateMessageChanged"))
                try
                {
                    if(_brain != null)
                    {
                        _brain.OnVaultServerStateMessageChanged(loggingContext, currentMessage, previousMessage);
                    }
                }
                catch (Exception ex)
                {
                    methodLogging.LogException(LogLevel.Warning, "Unexpected exception in VaultServerStateMessageChanged",
                                    ex);
                }
        }

        /// <summary>
        /// Subscribed on Eventing. The parameter is named contextMenuDefinition, and it carries the
        /// same value that CurrentNotificationDefinitions reads.
        /// </summary>
        private void NotificatonDefinitionsChanged(string contextMenuDefinition)
        {
            var loggingContext = new LoggingContext(true, "[HybridAppCommunication]", "Notificaton Definitions Changed");
            using (var methodLogging = new MethodLogging(loggingContext, "ProtectionServiceWrapper.NotificatonDefinitionsChanged"))
                try
                {
                    if (_brain != null)
                    {
                        _brain.OnNotificatonDefinitionsChanged(loggingContext, contextMenuDefinition);
                    }
                }
                catch (Exception ex)
                {
                    methodLogging.LogException(LogLevel.Warning, "Unexpected exception in NotificatonDefinitionsChanged",
                                    ex);
                }
        }

        /// <summary>
        /// The second of the two connectivity handlers. Because of the subscription order in the
        /// constructor, ProtectionServiceOnline and the wait handle already reflect this status
        /// when the brain is called.
        /// </summary>
        private void ProtectionServiceConnectivityStatusChanged(MessageConnectivityStatus connectivityStatus)
        {
            var loggingContext = new LoggingContext(true, "[HybridAppCommunication]", "Protection Service Connectivity Status Changed");
            using (var methodLogging = new MethodLogging(loggingContext,
                           "ProtectionServiceWrapper.ProtectionServiceConnectivityStatusChanged"))
                try
                {
                    if(_brain != null)
                    {
                        _brain.OnProtectionServiceConnectivityStatusChanged(loggingContext, connectivityStatus);
                    }
                }
                catch (Exception ex)
                {
                    methodLogging.LogException(LogLevel.Warning,
                                    "Unexpected exception in Eventing_ProtectionServiceConnectivityStatusChanged", ex);
                }
        }

        /// <summary>
        /// Passes the current and previous restore processing states.
        /// </summary>
        private void RestoreProcessingStateChanged(ProcessingState currentState, ProcessingState previousState)
        {
            var loggingContext = new LoggingContext(true, "[HybridAppCommunication]", "Restore Processing State Changed");
            using (var methodLogging = new MethodLogging(loggingContext, "ProtectionServiceWrapper.RestoreProcessingStateChanged"))
                try
                {
                    if (_brain != null)
                    {
                        _brain.OnRestoreProcessingStateChanged(loggingContext, currentState, previousState);
                    }
                }
                catch (Exception ex)
                {
                    methodLogging.LogException(LogLevel.Warning, "Unexpected exception in RestoreProcessingStateChanged",
                                    ex);
                }
        }

        /// <summary>
        /// Passes the current and previous local device states.
        /// </summary>
        private void LocalDeviceStateChanged(LocalDeviceState currentState, LocalDeviceState previousState)
        {            
            var loggingContext = new LoggingContext(true, "[HybridAppCommunication]", "Local Device State Changed");
            using (var methodLogging = new MethodLogging(loggingContext, "ProtectionServiceWrapper.LocalDeviceStateChanged"))
                try
                {
                    if (_brain != null)
                    {
                        _brain.OnLocalDeviceStateChanged(loggingContext, currentState, previousState);
                    }
                }
                catch (Exception ex)
                {
                    methodLogging.LogException(LogLevel.Warning, "Unexpected exception in _ProtectionServiceStatus_LocalDeviceStateChanged",
                                    ex);
                }
        }

        /// <summary>
        /// Forwards the new CatalogSummary object.
        /// </summary>
        private void CatalogSummaryChanged(CatalogSummary catalogSummary)
        {
            var loggingContext = new LoggingContext(true, "[HybridAppCommunication]", "Catalog Summary Changed");
            using (var methodLogging = new MethodLogging(loggingContext, "ProtectionServiceWrapper.CatalogSummaryChanged"))
                try
                {
                    if (_brain != null)
                    {
                        _brain.OnCatalogSummaryChanged(loggingContext, catalogSummary);
                    }
                }
                catch (Exception ex)
                {
                    methodLogging.LogException(LogLevel.Warning, "Unexpected exception in ProtectionServiceWrapper.CatalogSummaryChanged",
                                    ex);
                }
        }

        /// <summary>
        /// Like the message-summary handler, it uses the EventHandler signature, but here sender
        /// and e are both passed to the brain unchanged. The new id itself is available from
        /// CurrentClientStatus.DeviceId.
        /// </summary>
        private void DeviceIdChanged(object sender, EventArgs e)
        {
            var loggingContext = new LoggingContext(true, "[HybridAppCommunication]", "Device Id Changed");
            using (var methodLogging = new MethodLogging(loggingContext, "ProtectionServiceWrapper.DeviceIdChanged"))
                try
                {
                    if (_brain != null)
                    {
                        _brain.OnDeviceIdChanged(loggingContext, sender, e);
                    }
                }
                catch (Exception ex)
                {
                    methodLogging.LogException(LogLevel.Warning, "Unexpected exception in DeviceIdChanged",
                                    ex);
                }
        }

        /// <summary>
        /// Forwards the CurrentActivity object, which the CurrentActivity property also reads.
        /// </summary>
        private void CurrentActivityChanged(CurrentActivity currentActivity)
        {
            var loggingContext = new LoggingContext(true, "[HybridAppCommunication]", "Current Activity Changed");
            using (var methodLogging = new MethodLogging(loggingContext, "ProtectionServiceWrapper.CurrentActivityChanged"))
                try
                {
                    if (_brain != null)
                    {
                        _brain.OnCurrentActivityChanged(loggingContext, currentActivity);
                    }
                }
                catch (Exception ex)
                {
                    methodLogging.LogException(LogLevel.Warning, "Unexpected exception in ProtectionServiceWrapper.CurrentActivityChanged",
                                    ex);
                }
        }

        /// <summary>
        /// Forwards the DeviceLevelIssues object the status object supplies.
        /// </summary>
        private void DeviceLevelIssuesChanged(DeviceLevelIssues deviceLevelIssues)
        {
            var loggingContext = new LoggingContext(true, "[HybridAppCommunication]", "Device Level Issues Changed");
            using (var methodLogging = new MethodLogging(loggingContext, "ProtectionServiceWrapper.DeviceLevelIssuesChanged"))
                try
                {
                    if(_brain != null)
                    {
                        _brain.OnDeviceLevelIssuesChanged(loggingContext, deviceLevelIssues);
                    }                   
                }
                catch (Exception ex)
                {
                    methodLogging.LogException(LogLevel.Warning, "Unexpected exception in _ProtectionServiceStatus_DeviceLevelIssuesChanged",
                                    ex);
                }
        }

        /// <summary>
        /// Forwards the download information, the same object DownloadProcessingInformation
        /// returns.
        /// </summary>
        private void DownloadProcessingInformationChanged(TransferProcessingInformation downloadProcessingInformation)
        {
            var loggingContext = new LoggingContext(true, "[HybridAppCommunication]", "Download Processing Information Changed");
            using (var methodLogging = new MethodLogging(loggingContext, "ProtectionServiceWrapper.DownloadProcessingInformationChanged"))
                try
                {
                    if (_brain != null)
                    {
                        _brain.OnDownloadProcessingInformationChanged(loggingContext, downloadProcessingInformation);
                    }
                }
                catch (Exception ex)
                {
                    methodLogging.LogException(LogLevel.Warning, "Unexpected exception in DownloadProcessingInformationChanged",
                                    ex);
                }
        }

        /// <summary>
        /// Subscribed on Eventing and forwards only the activity type. The activity list itself has
        /// to be fetched through GetActivityList.
        /// </summary>
        private void OnNewActivity(ActivityType activityType)
        {
            var loggingContext = new LoggingContext(true, "[HybridAppCommunication]", "On New Activity");
            using (var methodLogging = new MethodLogging(loggingContext,
                           "ProtectionServiceWrapper.OnNewActivity"))
                try
                {
                    if (_brain != null)
                    {
                        _brain.OnNewActivity(loggingContext, activityType);
                    }
                }
                catch (Exception ex)
                {
                    methodLogging.LogException(LogLevel.Warning,
                                    "Unexpected exception in OnNewActivity", ex);
                }
        }

        #endregion
    }
}
