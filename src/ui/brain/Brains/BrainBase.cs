/*
 * Turns calls from the web page into work on the brain and routes service notifications to it.
 * Each page entry goes through Run, which opens a logging context named after the entry, parses
 * the optional JSON string into a JObject and calls a virtual handler; any exception there is
 * logged and not passed back to the page. The default handlers and the service notification
 * methods only write a verbose log line, except the config update and close handlers, which act
 * through BrainPuppet. Messages go back to the page through InvokeAction, so BrainPuppet must be
 * set before any entry or handler that uses it runs.
 */
using System;
using Dalvabex.API;
using Dalvabex.Client.Infrastructure;
using Dalvabex.Client.Infrastructure.Configuration;
using Dalvabex.Client.Infrastructure.Notifier;
using Dalvabex.Common.Infrastructure;
using Newtonsoft.Json.Linq;
using ui.brain.Helpers;
using ui.brain.Messages;
using ui.brain.ProtectionService;
using ui.brain.StateHelpers;

namespace ui.brain.Brains
{
    /// <summary>
    /// What every brain shares. The page calls the public entries below by name, with no argument or
    /// one string; each entry parses its JSON body and hands it to a Handle... method that the brains
    /// override. Service messages are only logged here.
    /// </summary>
    public abstract class BrainBase : IBrain
    {
        /// <summary>
        /// Set once in the constructor and exposed read-only through ProtectionService; it is
        /// protected so derived classes can reach it without the property.
        /// </summary>
        protected IProtectionService _protectionService;

        /// <summary>
        /// SettingsHelper is built here with this brain, so it exists before any page entry can
        /// run.
        /// </summary>
        protected BrainBase(LoggingContext loggingContext, IProtectionService protectionService, BrainApplicationContext brainApplicationContext)
        {
            _protectionService = protectionService;
            SettingsHelper = new SettingsHelper(loggingContext, this);
        }

        /// <summary>
        /// Set from outside after construction; until it is set, InvokeAction and every entry that
        /// calls BrainPuppet directly fail with a null reference, which Run catches and logs for
        /// page entries.
        /// </summary>
        public IBrainPuppet BrainPuppet { get; set; }

        public IProtectionService ProtectionService
        {
            get { return _protectionService; }
        }

        public SettingsHelper SettingsHelper { get; }

        /// <summary>
        /// False until the host sets it; HandleRequestToUpdateConfig reads it at each call, so the
        /// page gets the value current at that moment.
        /// </summary>
        public bool IsCentrallyManagedDevice { get; set; }

        /// <summary>
        /// Virtual so a brain can point the window at another page; with culture en-US this yields
        /// index.html#/?lang=en.
        /// </summary>
        public virtual string Page
        {
            get { return "index.html#/?lang=" + ApplicationLang; }
        }

        /// <summary>
        /// The language part of the configured culture, e.g. "en" for "en-US".
        /// </summary>
        public string ApplicationLang
        {
            // Reads the resource policy on every access, falling back to a new
            // ResourceConfiguration when none is configured, and keeps the first two characters of
            // its culture name.
            get { return DalvabexConfiguration.GetConfiguration("Resources", "ResourcePolicy", new ResourceConfiguration()).CultureInfoName.Substring(0, 2); }
        }

        /// <summary>
        /// Writes under the hybrid timings category rather than the communication one, in a fresh
        /// logging context named by the given source.
        /// </summary>
        public void LogTiming(string source)
        {
            using (MethodLogging logging = new MethodLogging(new LoggingContext(true, LoggingContexts.HYBRID_APP_TIMINGS, source), "BrainBase.LogTiming"))
            {
                logging.Log(LogLevel.ALLTIMING, source);
            }
        }

        /// <summary>
        /// HandleRequestToUpdateConfig sends its UpdateConfigMessage through here; any
        /// BaseBrainUIMessage can be pushed to the page the same way.
        /// </summary>
        public void InvokeAction(LoggingContext loggingContext, BaseBrainUIMessage message)
        {
            BrainPuppet.InvokeFrontEndAction(loggingContext, message);
        }

        #region Page entries

        /// <summary>
        /// Entries with no argument pass null as json, so Run skips parsing and the lambda drops
        /// the null data before calling the one-argument handler.
        /// </summary>
        public void SetUiReady() => Run(nameof(SetUiReady), null, (context, data) => HandleSetUiReady(context));
        public void RequestToUpdateConfig() => Run(nameof(RequestToUpdateConfig), null, (context, data) => HandleRequestToUpdateConfig(context));
        public void OpenAboutModal() => Run(nameof(OpenAboutModal), null, (context, data) => HandleOpenAboutModal(context));
        public void OpenSupport() => Run(nameof(OpenSupport), null, (context, data) => HandleOpenSupport(context));
        public void StartScan() => Run(nameof(StartScan), null, (context, data) => HandleStartScan(context));
        public void CloseApp() => Run(nameof(CloseApp), null, (context, data) => HandleCloseApp(context));
        /// <summary>
        /// Entries with a string pass it as the JSON body; Run parses it before the handler runs,
        /// so a handler never sees the raw text. For example, a body {"a":1} arrives as a JObject
        /// with the single property a.
        /// </summary>
        public void SendActivationInfo(string json) => Run(nameof(SendActivationInfo), json, HandleSendActivationInfo);
        public void InitiateActivation(string json) => Run(nameof(InitiateActivation), json, HandleInitiateActivation);
        public void UpdateCategory(string json) => Run(nameof(UpdateCategory), json, HandleUpdateCategory);
        public void DeleteCategory(string json) => Run(nameof(DeleteCategory), json, HandleDeleteCategory);
        public void ExecuteAlertCommand(string json) => Run(nameof(ExecuteAlertCommand), json, HandleExecuteAlertCommand);
        public void InitiateFileIssuesLookup(string json) => Run(nameof(InitiateFileIssuesLookup), json, HandleInitiateFileIssuesLookup);
        public void ResolveFileIssues(string json) => Run(nameof(ResolveFileIssues), json, HandleResolveFileIssues);
        public void InitiateRestorePathLookup(string json) => Run(nameof(InitiateRestorePathLookup), json, HandleInitiateRestorePathLookup);
        public void InitiateRestorePathSearch(string json) => Run(nameof(InitiateRestorePathSearch), json, HandleInitiateRestorePathSearch);
        public void InitiateConfirmRestorability() => Run(nameof(InitiateConfirmRestorability), null, (context, data) => HandleInitiateConfirmRestorability(context));
        public void CreateRestoreJob(string json) => Run(nameof(CreateRestoreJob), json, HandleCreateRestoreJob);
        public void StartRestore(string json) => Run(nameof(StartRestore), json, HandleStartRestore);
        public void CancelRestoreJob() => Run(nameof(CancelRestoreJob), null, (context, data) => HandleCancelRestoreJob(context));
        public void CancelRestoreSubmission() => Run(nameof(CancelRestoreSubmission), null, (context, data) => HandleCancelRestoreSubmission(context));
        public void InitiateVaultErase(string json) => Run(nameof(InitiateVaultErase), json, HandleInitiateVaultErase);
        public void CancelVaultErase() => Run(nameof(CancelVaultErase), null, (context, data) => HandleCancelVaultErase(context));
        public void GetRecentActivityDetails(string json) => Run(nameof(GetRecentActivityDetails), json, HandleGetRecentActivityDetails);
        public void GetSettings() => Run(nameof(GetSettings), null, (context, data) => HandleGetSettings(context));
        public void SaveSettings(string json) => Run(nameof(SaveSettings), json, HandleSaveSettings);
        /// <summary>
        /// Here the string is a rule set name, not JSON, so null goes in as json and the name is
        /// only captured by the lambda; it is handed to OpenFolderBrowser together with
        /// OnFolderSelected as the callback.
        /// </summary>
        public void SelectFolder(string ruleSetName) => Run(nameof(SelectFolder), null, (context, data) => BrainPuppet.OpenFolderBrowser(context, OnFolderSelected, ruleSetName));
        /// <summary>
        /// Same browser as SelectFolder, but the chosen folder goes to OnRestoreLocationSelected
        /// and no extra argument is passed.
        /// </summary>
        public void SelectRestoreFolder() => Run(nameof(SelectRestoreFolder), null, (context, data) => BrainPuppet.OpenFolderBrowser(context, OnRestoreLocationSelected, null));
        /// <summary>
        /// The text is passed through as given; sending it as json would make Run try to parse
        /// plain text and fail.
        /// </summary>
        public void CopyToClipboard(string text) => Run(nameof(CopyToClipboard), null, (context, data) => BrainPuppet.CopyToClipboard(context, text));
        public void DontRequireCloseConfirmation() => Run(nameof(DontRequireCloseConfirmation), null, (context, data) => BrainPuppet.DontRequireCloseConfirmation(context));
        public void VisitWebsite() => Run(nameof(VisitWebsite), null, (context, data) => BrainPuppet.VisitWebsiteLink(context));

        /// <summary>
        /// Every entry funnels here, so each gets its own logging context in the communication
        /// category named after the entry, and a method log named BrainBase plus the entry name.
        /// </summary>
        private void Run(string entry, string json, Action<LoggingContext, JObject> handle)
        {
            LoggingContext loggingContext = new LoggingContext(true, LoggingContexts.HYBRID_APP_COMMUNICATION, entry);
            using (MethodLogging logging = new MethodLogging(loggingContext, "BrainBase." + entry))
            {
                try
                {
                    // A body that is not a JSON object makes JObject.Parse throw, so the handler
                    // is not called and the failure lands in the catch below.
                    handle(loggingContext, json == null ? null : JObject.Parse(json));
                }
                catch (Exception e)
                {
                    // Exceptions from parsing, the handler or BrainPuppet stop here; the page call
                    // returns normally and sees no error.
                    logging.LogException(LogLevel.Error, "Exception while handling " + entry, e);
                }
            }
        }

        #endregion

        #region Handlers the brains override

        /// <summary>
        /// The default handlers only log their own name; a brain overrides the ones its page uses.
        /// </summary>
        public virtual void HandleSetUiReady(LoggingContext loggingContext) => LogCall(loggingContext, nameof(HandleSetUiReady));

        /// <summary>
        /// Unlike most defaults this one acts: it sends the page an UpdateConfigMessage carrying
        /// IsCentrallyManagedDevice.
        /// </summary>
        public virtual void HandleRequestToUpdateConfig(LoggingContext loggingContext)
        {
            InvokeAction(loggingContext, new UpdateConfigMessage { IsCentrallyManagedDevice = IsCentrallyManagedDevice });
        }

        /// <summary>
        /// Also acts by default, asking BrainPuppet to close the app.
        /// </summary>
        public virtual void HandleCloseApp(LoggingContext loggingContext)
        {
            BrainPuppet.CloseApp(loggingContext);
        }

        public virtual void HandleOpenAboutModal(LoggingContext loggingContext) => LogCall(loggingContext, nameof(HandleOpenAboutModal));
        public virtual void HandleOpenSupport(LoggingContext loggingContext) => LogCall(loggingContext, nameof(HandleOpenSupport));
        public virtual void HandleStartScan(LoggingContext loggingContext) => LogCall(loggingContext, nameof(HandleStartScan));
        public virtual void HandleSendActivationInfo(LoggingContext loggingContext, JObject data) => LogCall(loggingContext, nameof(HandleSendActivationInfo));
        public virtual void HandleInitiateActivation(LoggingContext loggingContext, JObject data) => LogCall(loggingContext, nameof(HandleInitiateActivation));
        public virtual void HandleUpdateCategory(LoggingContext loggingContext, JObject data) => LogCall(loggingContext, nameof(HandleUpdateCategory));
        public virtual void HandleDeleteCategory(LoggingContext loggingContext, JObject data) => LogCall(loggingContext, nameof(HandleDeleteCategory));
        public virtual void HandleExecuteAlertCommand(LoggingContext loggingContext, JObject request) => LogCall(loggingContext, nameof(HandleExecuteAlertCommand));
        public virtual void HandleInitiateFileIssuesLookup(LoggingContext loggingContext, JObject request) => LogCall(loggingContext, nameof(HandleInitiateFileIssuesLookup));
        public virtual void HandleResolveFileIssues(LoggingContext loggingContext, JObject data) => LogCall(loggingContext, nameof(HandleResolveFileIssues));
        public virtual void HandleInitiateRestorePathLookup(LoggingContext loggingContext, JObject data) => LogCall(loggingContext, nameof(HandleInitiateRestorePathLookup));
        public virtual void HandleInitiateRestorePathSearch(LoggingContext loggingContext, JObject request) => LogCall(loggingContext, nameof(HandleInitiateRestorePathSearch));
        public virtual void HandleInitiateConfirmRestorability(LoggingContext loggingContext) => LogCall(loggingContext, nameof(HandleInitiateConfirmRestorability));
        public virtual void HandleCreateRestoreJob(LoggingContext loggingContext, JObject request) => LogCall(loggingContext, nameof(HandleCreateRestoreJob));
        public virtual void HandleStartRestore(LoggingContext loggingContext, JObject data) => LogCall(loggingContext, nameof(HandleStartRestore));
        public virtual void HandleCancelRestoreJob(LoggingContext loggingContext) => LogCall(loggingContext, nameof(HandleCancelRestoreJob));
        public virtual void HandleCancelRestoreSubmission(LoggingContext loggingContext) => LogCall(loggingContext, nameof(HandleCancelRestoreSubmission));
        public virtual void HandleInitiateVaultErase(LoggingContext loggingContext, JObject data) => LogCall(loggingContext, nameof(HandleInitiateVaultErase));
        public virtual void HandleCancelVaultErase(LoggingContext loggingContext) => LogCall(loggingContext, nameof(HandleCancelVaultErase));
        public virtual void HandleGetRecentActivityDetails(LoggingContext loggingContext, JObject data) => LogCall(loggingContext, nameof(HandleGetRecentActivityDetails));
        public virtual void HandleGetSettings(LoggingContext loggingContext) => LogCall(loggingContext, nameof(HandleGetSettings));
        public virtual void HandleSaveSettings(LoggingContext loggingContext, JObject request) => LogCall(loggingContext, nameof(HandleSaveSettings));
        /// <summary>
        /// Passed as callbacks to OpenFolderBrowser by SelectFolder and SelectRestoreFolder; by
        /// default they only log.
        /// </summary>
        public virtual void OnFolderSelected(LoggingContext loggingContext, string selectedFolder, object callbackArguments) => LogCall(loggingContext, nameof(OnFolderSelected));
        public virtual void OnRestoreLocationSelected(LoggingContext loggingContext, string selectedFolder, object callbackArguments) => LogCall(loggingContext, nameof(OnRestoreLocationSelected));

        #endregion

        #region Service messages

        /// <summary>
        /// Service notifications take typed values rather than JSON, do not go through Run, and by
        /// default only log; a brain overrides them to bring its page up to date.
        /// </summary>
        public virtual void OnCatalogSummaryChanged(LoggingContext loggingContext, CatalogSummary catalogSummary) => LogCall(loggingContext, nameof(OnCatalogSummaryChanged));
        public virtual void OnClientCodeUpdateChanged(LoggingContext loggingContext, ClientCodeUpdate clientCodeUpdate) => LogCall(loggingContext, nameof(OnClientCodeUpdateChanged));
        public virtual void OnCurrentActivityChanged(LoggingContext loggingContext, CurrentActivity currentActivity) => LogCall(loggingContext, nameof(OnCurrentActivityChanged));
        public virtual void OnCurrentFileBeingProcessedChanged(LoggingContext loggingContext, FileProcessingInformation currentFileProcessingInformation) => LogCall(loggingContext, nameof(OnCurrentFileBeingProcessedChanged));
        public virtual void OnCurrentMessageSummaryChanged(LoggingContext loggingContext) => LogCall(loggingContext, nameof(OnCurrentMessageSummaryChanged));
        public virtual void OnCurrentUserNotificationEvents(LoggingContext loggingContext, UserNotificationEventType eventType) => LogCall(loggingContext, nameof(OnCurrentUserNotificationEvents));
        public virtual void OnCurrentRestoreFileBeingProcessedChanged(LoggingContext loggingContext, RestoreFileProcessingInformation restoreFileProcessingInformation) => LogCall(loggingContext, nameof(OnCurrentRestoreFileBeingProcessedChanged));
        public virtual void OnDeviceLevelIssuesChanged(LoggingContext loggingContext, DeviceLevelIssues deviceLevelIssues) => LogCall(loggingContext, nameof(OnDeviceLevelIssuesChanged));
        public virtual void OnDeviceIdChanged(LoggingContext loggingContext, object sender, EventArgs e) => LogCall(loggingContext, nameof(OnDeviceIdChanged));
        public virtual void OnDownloadProcessingInformationChanged(LoggingContext loggingContext, TransferProcessingInformation downloadProcessingInformation) => LogCall(loggingContext, nameof(OnDownloadProcessingInformationChanged));
        public virtual void OnFileProcessingStateChanged(LoggingContext loggingContext, ProcessingState currentState, ProcessingState previousState) => LogCall(loggingContext, nameof(OnFileProcessingStateChanged));
        public virtual void OnFilesRequiringProcessingCountChanged(LoggingContext loggingContext, int currentCount) => LogCall(loggingContext, nameof(OnFilesRequiringProcessingCountChanged));
        public virtual void OnIssueSummaryChanged(LoggingContext loggingContext, IssueSummary issueSummary) => LogCall(loggingContext, nameof(OnIssueSummaryChanged));
        public virtual void OnJobInformationEvent(LoggingContext loggingContext, JobEventInformation eventInformation) => LogCall(loggingContext, nameof(OnJobInformationEvent));
        public virtual void OnLastCompleteBackupTimeChanged(LoggingContext loggingContext, DateTime dateTime) => LogCall(loggingContext, nameof(OnLastCompleteBackupTimeChanged));
        public virtual void OnLocalDeviceStateChanged(LoggingContext loggingContext, LocalDeviceState currentState, LocalDeviceState previousState) => LogCall(loggingContext, nameof(OnLocalDeviceStateChanged));
        public virtual void OnNewActivity(LoggingContext loggingContext, ActivityType activityType) => LogCall(loggingContext, nameof(OnNewActivity));
        public virtual void OnNotificatonDefinitionsChanged(LoggingContext loggingContext, string contextMenuDefinition) => LogCall(loggingContext, nameof(OnNotificatonDefinitionsChanged));
        public virtual void OnProcessPolicySetChange(LoggingContext loggingContext, bool updated, UserPolicySettingList userPolicySettingsList, object userState) => LogCall(loggingContext, nameof(OnProcessPolicySetChange));
        public virtual void OnProtectionServiceConnectivityStatusChanged(LoggingContext loggingContext, MessageConnectivityStatus connectivityStatus) => LogCall(loggingContext, nameof(OnProtectionServiceConnectivityStatusChanged));
        public virtual void OnRestoreProcessingStateChanged(LoggingContext loggingContext, ProcessingState currentState, ProcessingState previousState) => LogCall(loggingContext, nameof(OnRestoreProcessingStateChanged));
        public virtual void OnScannerContextChanged(LoggingContext loggingContext, ScannerContext scannerContext) => LogCall(loggingContext, nameof(OnScannerContextChanged));
        public virtual void OnScannerProcessingStateChanged(LoggingContext loggingContext, ProcessingState currentState, ProcessingState previousState) => LogCall(loggingContext, nameof(OnScannerProcessingStateChanged));
        public virtual void OnUploadProcessingInformationChanged(LoggingContext loggingContext, TransferProcessingInformation uploadProcessingInformation) => LogCall(loggingContext, nameof(OnUploadProcessingInformationChanged));
        public virtual void OnVaultEraseProcessingInformationChanged(LoggingContext loggingContext, VaultEraseProcessingInformation vaultEraseProcessingInformation) => LogCall(loggingContext, nameof(OnVaultEraseProcessingInformationChanged));
        public virtual void OnVaultServerStateChanged(LoggingContext loggingContext, VaultServerState currentState, VaultServerState previousState) => LogCall(loggingContext, nameof(OnVaultServerStateChanged));
        public virtual void OnVaultServerStateMessageChanged(LoggingContext loggingContext, string currentMessage, string previousMessage) => LogCall(loggingContext, nameof(OnVaultServerStateMessageChanged));

        #endregion

        /// <summary>
        /// Static and given the caller's context, so a default handler logs inside the context Run
        /// opened for the entry rather than a new one.
        /// </summary>
        private static void LogCall(LoggingContext loggingContext, string name)
        {
            using (MethodLogging logging = new MethodLogging(loggingContext, "BrainBase." + name))
            {
                logging.Log(LogLevel.Verbose, name);
            }
        }
    }
}
