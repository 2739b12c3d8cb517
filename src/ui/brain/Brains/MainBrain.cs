/*
 * Connects the protection service to the hybrid UI. Service state-change events are forwarded to a
 * set of state helper objects, and UI requests (scan, restore, vault erase, settings, folder
 * selection, help) go to the matching helper or service call. HandleSetUiReady must run first: it
 * opens a static ready gate that most event overrides block on, replays the current service state,
 * starts a policy lookup and starts a one-minute timer that keeps activity, protection status and
 * alerts current. Folder selection is checked in two stages, a local root-drive test and then an
 * asynchronous rule query whose callback answers the UI.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

using Dalvabex.Client.Infrastructure;
using Dalvabex.Client.Infrastructure.ProtectionService;
using Dalvabex.Client.Infrastructure.Helpers;
using Dalvabex.Client.Infrastructure.Policy;
using Dalvabex.Client.Infrastructure.Notifier;
using Dalvabex.Client.Infrastructure.Configuration;

using Dalvabex.API;

using Dalvabex.Common.Infrastructure;

using Newtonsoft.Json.Linq;

using ui.brain.Messages;
using ui.brain.ProtectionService;
using ui.brain.StateHelpers;


namespace ui.brain.Brains
{
	/// <summary>
	/// Exposes the public members of this class, such as the three Enabled properties below, to COM
	/// callers.
	/// </summary>
	[System.Runtime.InteropServices.ComVisible(true)]
	public class MainBrain : BrainBase, IBrain, IDisposable
	{
        /// <summary>
        /// Each helper is created once in the constructor and given this brain; most overrides
        /// below only forward events and requests to them, so the work for each area lives in its
        /// helper.
        /// </summary>
        private AlertsStateHelper              _alertsStateHelper;
	    private ConnectionProtectionStateHelper _connectionProtectionState;
        private CurrentActivityStateHelper     _currentActivityStateHelper;
        private ProtectionSetHelper            _protectionSetHelper;
        private RecentActivityStateHelper      _recentActivityState;
        private CatalogHelper                  _catalogHelper;
        private RestoreStateHelper             _restoreStateHelper;
        private InformationRequestHelper       _informationRequestHelper;
        private DeviceProvisionInfoStateHelper _deviceProvisionInfoStateHelper;
        private VaultEraseHelper               _vaultEraseHelper;

        private bool _disposed = false;

        /// <summary>
        /// Drives OnTimerTick; Dispose disposes it and sets the field to null, and the null check
        /// there depends on that.
        /// </summary>
        private System.Threading.Timer _timer;

        /// <summary>
        /// Relative page loaded for this brain, with the application language as a query value; for
        /// example ApplicationLang "en" gives "index.html#/?lang=en".
        /// </summary>
        public override string Page
        {
            get { return "index.html#/?lang=" + this.ApplicationLang; }
        }

        /// <summary>
        /// The three Enabled properties pass straight through to their helpers, so they depend on
        /// the constructor having created that helper.
        /// </summary>
        public bool ConnectionProtectionStateEnabled
        {
            get { return _connectionProtectionState.Enabled; }
            set { _connectionProtectionState.Enabled = value; }
        }

        public bool CurrentActivityStateEnabled
        {
            get { return _currentActivityStateHelper.Enabled; }
            set { _currentActivityStateHelper.Enabled = value; }
        }

        public bool RecentActivityStateEnabled
        {
            get { return _recentActivityState.Enabled; }
            set { _recentActivityState.Enabled = value; }
        }

        /// <summary>
        /// Starts unset and is set only by RefreshUserPolicySettingListHandler, whether or not a
        /// policy list came back; as a ManualResetEvent it then stays set, so later config-update
        /// waits return at once.
        /// </summary>
        private ManualResetEvent _policyLookupEvent = new ManualResetEvent(false);

        //
        //  Constructor
        //
        public MainBrain(LoggingContext loggingContext, IProtectionService protectionService, BrainApplicationContext brainApplicationContext)
            : base(loggingContext, protectionService, brainApplicationContext)
        {
            // Any exception while creating the timer or a helper is logged at ERROR and swallowed,
            // so construction completes but every field after the failing one stays null.
            using (MethodLogging logging = new MethodLogging(loggingContext, "MainBrain.MainBrain"))
            {
                try
                {
                    // The single-argument Timer constructor leaves the timer stopped; OnTimerTick
                    // first runs only after HandleSetUiReady calls Change.
                    _timer = new Timer(OnTimerTick);

                    _alertsStateHelper              = new AlertsStateHelper(loggingContext, this);
                    _connectionProtectionState      = new ConnectionProtectionStateHelper(loggingContext, this);
                    // Only the current-activity and provisioning helpers receive the protection
                    // service directly; the others get just the brain.
                    _currentActivityStateHelper     = new CurrentActivityStateHelper(loggingContext, this, _protectionService);
                    _protectionSetHelper            = new ProtectionSetHelper(loggingContext, this);
                    _recentActivityState            = new RecentActivityStateHelper(loggingContext, this);
                    _catalogHelper                  = new CatalogHelper(loggingContext, this);
                    _restoreStateHelper             = new RestoreStateHelper(loggingContext, this);
                    _informationRequestHelper       = new InformationRequestHelper(loggingContext, this);
                    _deviceProvisionInfoStateHelper = new DeviceProvisionInfoStateHelper(loggingContext, this, _protectionService);
                    _vaultEraseHelper               = new VaultEraseHelper(loggingContext, this);
                }
                catch (Exception e)
                {
                    logging.LogException(LogLevel.ERROR, e);
                }
            }
        }

        /// <summary>
        /// Invoked by BrainPuppet when the Ui manager has indicated that the Ui layer is initialized and ready to go.  
        /// After first updating the ui manager, we then jump start all other components on the Ui. 
        /// These are things component may need to know before they have registered at what time needs to be sent from the client.
        /// Because we do not handle all events from the client (no one is interested in them) there is no automatic
        /// delivery of data from the client to the Ui.
        /// </summary>
        public override void HandleSetUiReady(LoggingContext loggingContext)
        {
            // An exception in the main sequence is logged at WARN and skips the remaining steps,
            // including starting the timer; the finally block still asks the connection helper to
            // initiate and send its status update.
            using (MethodLogging logging = new MethodLogging(loggingContext, "MainBrain.HandleSetUiReady"))
            {
                try
                {
                    // Must come first: the overrides called below each call WaitUntilUiIsReady,
                    // and on this same thread they would loop forever waiting for a gate that only
                    // this call opens.
                    UiIsReadyHelper.SetUiReady();

                    // Get Server Config Settings for the UserSettings management.
                    UserPolicySettings.ResfreshInstance(loggingContext, RefreshUserPolicySettingListHandler, null);

                    base.HandleSetUiReady(loggingContext);

                    // The connection helper gets the vault server state first, then the
                    // connectivity status through the regular override, and only then
                    // FinalizeUpdateProtectionStatusUI; the finally block later calls
                    // InitiateUpdateProtectionStatusUI and SendMessage.
                    _connectionProtectionState.UpdateServerStatusUI(loggingContext, _protectionService.VaultServerState);
                    // Startup replays the current service values through the same overrides that
                    // handle live events, so each value reaches the base class and the same
                    // helpers a real change would.
                    this.OnProtectionServiceConnectivityStatusChanged(loggingContext, _protectionService.ConnectivityStatus);
                    _connectionProtectionState.FinalizeUpdateProtectionStatusUI(loggingContext);

                    LocalDeviceState state = this._protectionService.LocalDeviceState;
                    // No earlier device state exists at this point, so the current state is passed
                    // as both current and previous.
                    this.OnLocalDeviceStateChanged(loggingContext, state, state);

                    // Device issues go through the same override as live changes, which also tells
                    // the alerts helper.
                    this.OnDeviceLevelIssuesChanged(loggingContext, this._protectionService.DeviceLevelIssues);

                    // Get recent activity states
                    this.OnNewActivity(loggingContext, (ActivityType)255);

                    this.OnCatalogSummaryChanged(loggingContext, _protectionService.CatalogSummary);

                    // UpdateCurrentActivity runs before the current-activity replay, the same
                    // order OnTimerTick uses.
                    _currentActivityStateHelper.UpdateCurrentActivity(loggingContext);
                    this.OnCurrentActivityChanged(loggingContext, _protectionService.CurrentActivity);

                    // The policy, the provisioning info and the allow-vault-erase message are
                    // requested only here, once per call of this method.
                    _protectionSetHelper.GetPolicy(loggingContext);
                    _deviceProvisionInfoStateHelper.GetProvisionInfo(loggingContext);
                    _vaultEraseHelper.SendAllowVaultEraseMessage(loggingContext);

                    // Notifications are refreshed last; the timer is then started with a due time
                    // and period of new TimeSpan(0, 0, 1, 0), which is 60000 ms, so the first tick
                    // comes one minute after the UI is ready.
                    _alertsStateHelper.RefreshNotifications(loggingContext);

                    // start the timer to be used for checking on sending data to other UI components on a regular basis.
                    _timer.Change((int)new TimeSpan(0, 0, 1, 0).TotalMilliseconds, (int)new TimeSpan(0, 0, 1, 0).TotalMilliseconds);
                }
                catch (Exception ex)
                {
                    logging.LogException(LogLevel.WARN, ex);
                }
                finally
                {
                    // This inner try keeps a failure in the status send from leaving the finally
                    // block; such errors are dropped without logging.
                    try
                    {
                        _connectionProtectionState.InitiateUpdateProtectionStatusUI(loggingContext);
                        _connectionProtectionState.SendMessage(loggingContext);
                    }
                    catch { ;}
                }

            }
        }

        /// <summary>
        /// Runs on a thread-pool thread once a minute after HandleSetUiReady, with its own
        /// LoggingContext because the timer supplies none; an exception in any step skips the
        /// remaining steps for that tick and is logged only at INFO.
        /// </summary>
        private void OnTimerTick(object state)
        {
            LoggingContext loggingContext = new LoggingContext(true, "[HybridAppCommunication]", "MainBrain.OnTimerTick");

            using (MethodLogging method = new MethodLogging(loggingContext, "MainBrain.OnTimerTick"))
            {
                try
                {
                    // Make sure the current activity will be updated.
                    _currentActivityStateHelper.UpdateCurrentActivity(loggingContext);
                    _recentActivityState.OnCurrentActivityChanged(loggingContext);
                    _connectionProtectionState.InitiateUpdateProtectionStatusUI(loggingContext);
                    _alertsStateHelper.OnCurrentUserNotificationEvents(loggingContext);
                }
                catch (Exception ex)
                {
                    method.LogException(LogLevel.INFO, ex);
                }
            }
        }

        /// <summary>
        /// Waits for the policy lookup so IsCentrallyManagedDevice is known before the base update
        /// runs; WaitOne returns false on timeout and that result is ignored, so the update
        /// proceeds either way, and if HandleSetUiReady never started the lookup the wait lasts the
        /// full five seconds.
        /// </summary>
        public override void HandleRequestToUpdateConfig(LoggingContext loggingContext)
        {
            _policyLookupEvent.WaitOne(5000);   // Give up to 5 seconds it find out if we are centrally managed or not
            base.HandleRequestToUpdateConfig(loggingContext);
        }

        /// <summary>
        /// Callback for the lookup started in HandleSetUiReady; the updated flag and userState are
        /// not read, and IsCentrallyManagedDevice changes only when the list holds that setting,
        /// otherwise it keeps its previous value.
        /// </summary>
        private void RefreshUserPolicySettingListHandler(bool updated, UserPolicySettingList userPolicySettingsList, object userState)
        {
            LoggingContext loggingContext = new LoggingContext(true, "[HybridAppCommunication]", "MainBrain.RefreshUserPolicySettingListHandler");

            using (MethodLogging method = new MethodLogging(loggingContext, "MainBrain.RefreshUserPolicySettingListHandler"))
            {
                if (null != userPolicySettingsList)
                {
                    UserPolicySetting policySetting = userPolicySettingsList.GetUserPolicySetting(UserPolicySettingNames.IsCentrallyManagedDevice);
                    if (null != policySetting)
                    {
                        this.IsCentrallyManagedDevice = policySetting.BooleanRuntimeSetting;
                    }
                }
            }

            // Set outside the using block and after every branch, so a null list or a missing
            // setting still releases HandleRequestToUpdateConfig.
            _policyLookupEvent.Set();
        }

        /// <summary>
        /// The base handler runs before the service call; the scan request is asynchronous, its
        /// answer arrives in ForceAScanCommandCompleted with null caller state, and a failure to
        /// issue it is only logged, so this path then sends no completion message.
        /// </summary>
        public override void HandleStartScan(LoggingContext loggingContext)
        {
            base.HandleStartScan(loggingContext);

            using (MethodLogging logging = new MethodLogging(loggingContext, "MainBrain.HandleStartScan"))
            {
                try
                {
                    _protectionService.ForceAScanToBeScheduledImmediately(loggingContext, this.ForceAScanCommandCompleted, null);
                }
                catch (Exception exception)
                {
                    logging.LogException(LogLevel.WARN, exception);
                }
            }
        }

        /// <summary>
        /// Re-entry guard for HandleOpenSupport: while it is true, further help requests are
        /// ignored.
        /// </summary>
        private Boolean _launchingHelp;

        public override void HandleOpenSupport(LoggingContext loggingContext)
        {
            base.HandleOpenSupport(loggingContext);

            using (MethodLogging logging = new MethodLogging(loggingContext, "MainBrain.HandleOpenSupport"))
            {
                if (!_launchingHelp)
                {
                    try
                    {
                        // Set we were already launching help to not let any other help windows show up.
                        _launchingHelp = true;

                        // Starts empty and takes HelpUrlConfigOverride only when that setting is
                        // non-empty; the value is passed into CreateUrlFromFormat, whose out
                        // argument then overwrites the same variable.
                        String helpUrl = String.Empty;

                        ClientLocalConfiguration clientLocalConfiguration = DalvabexConfiguration.GetConfiguration<ClientLocalConfiguration>("Policy", "ClientLocalSettings", new ClientLocalConfiguration());
                        if (!String.IsNullOrEmpty(clientLocalConfiguration.HelpUrlConfigOverride))
                        {
                            helpUrl = clientLocalConfiguration.HelpUrlConfigOverride;
                        }

                        // The culture name comes from the resource policy configuration, with a
                        // new ResourceConfiguration passed as the default argument.
                        String cultureInfoName = DalvabexConfiguration.GetConfiguration<ResourceConfiguration>("Resources", "ResourcePolicy", new ResourceConfiguration()).CultureInfoName;

                        // the protection service URL is only valid is we are registered.
                        if (UrlHelper.CreateUrlFromFormat(UrlIdentifiers.Help, _protectionService.DeviceHasBeenProvisionedOutput.LastActivationUrl, helpUrl, cultureInfoName, out helpUrl))
                        {
                            // Help opens only when CreateUrlFromFormat reports success; otherwise
                            // the request ends without a message to the UI.
                            BrainPuppet.OpenSupport(loggingContext, helpUrl);
                        }
                    }
                    finally
                    {
                        // Clearing the flag in finally lets a later request open help even if this
                        // one threw; exceptions here are not caught and leave the method.
                        _launchingHelp = false;
                    }
                }
            }
        }

        /// <summary>
        /// The request handlers from here on forward the UI request to the helper that owns that
        /// area; the JObject payloads are passed through without being read here.
        /// </summary>
        public override void HandleUpdateCategory(LoggingContext loggingContext, JObject data)
        {
            _protectionSetHelper.HandleUpdateCategory(loggingContext, data) ;
        }

        public override void HandleExecuteAlertCommand(LoggingContext loggingContext, JObject request)
        {
            _alertsStateHelper.HandleExecuteAlertCommand(loggingContext, request);
        }

        public override void HandleDeleteCategory(LoggingContext loggingContext, JObject data)
        {
            _protectionSetHelper.HandleDeleteCategory(loggingContext, data);
        }

        public override void HandleInitiateFileIssuesLookup(LoggingContext loggingContext, JObject request)
        {
            _catalogHelper.HandleInitiateFileIssuesLookup(loggingContext, request);
        }

        /// <summary>
        /// A restore path lookup loads catalog information for one folder, while the path search
        /// below loads search results; both go to the catalog helper.
        /// </summary>
        public override void HandleInitiateRestorePathLookup(LoggingContext loggingContext, JObject data)
        {
            _catalogHelper.LoadCatalogInformationForFolder(loggingContext, data);
        }

        public override void HandleInitiateConfirmRestorability(LoggingContext loggingContext)
        {
            _informationRequestHelper.HandleInitiateConfirmRestorability(loggingContext);
        }

        public override void HandleInitiateRestorePathSearch(LoggingContext loggingContext, JObject request)
        {
            _catalogHelper.LoadSearchResults(loggingContext, request);
        }

        /// <summary>
        /// Creating, cancelling, cancelling submission of and starting a restore all go to the
        /// restore helper, which also receives the restore-related service events below.
        /// </summary>
        public override void HandleCreateRestoreJob(LoggingContext loggingContext, JObject request)
        {
            _restoreStateHelper.HandleCreateRestoreJob(loggingContext, request);
        }

        public override void HandleCancelRestoreJob(LoggingContext loggingContext)
        {
            _restoreStateHelper.HandleCancelRestoreJob(loggingContext);
        }

        public override void HandleCancelRestoreSubmission(LoggingContext loggingContext)
        {
            _restoreStateHelper.HandleCancelRestoreSubmission(loggingContext);
        }

        public override void HandleStartRestore(LoggingContext loggingContext, JObject data)
        {
            _restoreStateHelper.HandleStartRestore(loggingContext, data);
        }

        /// <summary>
        /// Starting and cancelling a vault erase go to the vault erase helper, which also receives
        /// OnVaultEraseProcessingInformationChanged.
        /// </summary>
        public override void HandleInitiateVaultErase(LoggingContext loggingContext, JObject data)
        {
            _vaultEraseHelper.HandleInitiateVaultErase(loggingContext, data);
        }

        public override void HandleCancelVaultErase(LoggingContext loggingContext)
        {
            _vaultEraseHelper.HandleCancelVaultErase(loggingContext);
        }

        public override void HandleGetRecentActivityDetails(LoggingContext loggingContext, JObject data)
        {
            _recentActivityState.HandleGetRecentActivityDetails(loggingContext, data);
        }
        
        /// <summary>
        /// Settings are served by the static SettingsHelper rather than by a helper instance of
        /// this brain.
        /// </summary>
        public override void HandleGetSettings(LoggingContext loggingContext)
        {
            SettingsHelper.SendSettingsAndDefaults(loggingContext);
        }

        public override void HandleSaveSettings(LoggingContext loggingContext, JObject request)
        {
            SettingsHelper.HandleSaveSettings(loggingContext, request);
        }

        /// <summary>
        /// File issue resolution goes to the catalog helper, which also runs the file issues
        /// lookup.
        /// </summary>
        public override void HandleResolveFileIssues(LoggingContext loggingContext, JObject data)
        {
            _catalogHelper.HandleResolveFileIssues(loggingContext, data);
        }

        /// <summary>
        /// This runs when the protection service answers the forced scan. It always sends
        /// CompleteForcedScanMessage, whatever the result. The result values are read only for
        /// ALLTIMING logging, where a null message logs empty values.
        /// </summary>
        private void ForceAScanCommandCompleted(MessageResponse messageResponse, EmptyMessage emptyMessage, SimpleStringMessage simpleStringMessage, object callerState)
        {
            // A new LoggingContext is created because the service callback arrives without one.
            LoggingContext loggingContext = new LoggingContext(true, "[HybridAppCommunication]", "Force a Scan Completed");

            using (MethodLogging logging = new MethodLogging(loggingContext, "MainBrain.ForceAScanCommandCompleted"))
            {
                try
                {
                    if (logging.MethodLogLevel == LogLevel.ALLTIMING)
                    {
                        StringBuilder logMsg = new StringBuilder();
                        logMsg.AppendLine("Return message success = " + simpleStringMessage?.Success.ToString());
                        logMsg.AppendLine("Return message value = " + simpleStringMessage?.Value);
                        logging.Log(LogLevel.ALLTIMING, "Return from user forcing a scan", logMsg.ToString());
                    }

                    CompleteForcedScanMessage message = new CompleteForcedScanMessage();
                    InvokeAction(loggingContext, message);
                }
                catch (Exception ex)
                {
                    logging.LogException(LogLevel.WARN, ex);
                }
            }

        }

        /// <summary>
        /// The event overrides follow one pattern: where present, block until the UI is ready, run
        /// the base handler, then forward to the helpers that track that state, in the order
        /// written.
        /// </summary>
        public override void OnCatalogSummaryChanged(LoggingContext loggingContext, CatalogSummary catalogSummary)
        {
            UiIsReadyHelper.WaitUntilUiIsReady(this, nameof(OnCatalogSummaryChanged));
            base.OnCatalogSummaryChanged(loggingContext, catalogSummary);
            _currentActivityStateHelper.OnCatalogSummaryChanged(loggingContext, catalogSummary);
            _alertsStateHelper.OnCatalogSummaryChanged(loggingContext, catalogSummary);
        }

        /// <summary>
        /// This override and those for message summary, notification events, issue summary, device
        /// id, vault server message, notification definitions and policy set changes do not wait on
        /// the UI ready gate before forwarding.
        /// </summary>
        public override void OnClientCodeUpdateChanged(LoggingContext loggingContext, ClientCodeUpdate clientCodeUpdate)
        {
            base.OnClientCodeUpdateChanged(loggingContext, clientCodeUpdate);
            _alertsStateHelper.OnClientCodeUpdateChanged(loggingContext);
        }

        /// <summary>
        /// A current activity change reaches three helpers in this order: recent activity, restore
        /// (with the new value) and current activity.
        /// </summary>
        public override void OnCurrentActivityChanged(LoggingContext loggingContext, CurrentActivity currentActivity)
        {
            UiIsReadyHelper.WaitUntilUiIsReady(this, nameof(OnCurrentActivityChanged));
            base.OnCurrentActivityChanged(loggingContext, currentActivity);
            _recentActivityState.OnCurrentActivityChanged(loggingContext);
            _restoreStateHelper.OnCurrentActivityChanged(loggingContext, currentActivity);
            _currentActivityStateHelper.OnCurrentActivityChanged(loggingContext);
        }

        public override void OnCurrentFileBeingProcessedChanged(LoggingContext loggingContext, FileProcessingInformation currentFileProcessingInformation)
        {
            UiIsReadyHelper.WaitUntilUiIsReady(this, nameof(OnCurrentFileBeingProcessedChanged));
            base.OnCurrentFileBeingProcessedChanged(loggingContext, currentFileProcessingInformation);
            _currentActivityStateHelper.OnCurrentFileBeingProcessedChanged(loggingContext);
        }

        public override void OnCurrentMessageSummaryChanged(LoggingContext loggingContext)
        {
            base.OnCurrentMessageSummaryChanged(loggingContext);
            _alertsStateHelper.OnCurrentMessageSummaryChanged(loggingContext);
        }

        public override void OnCurrentUserNotificationEvents(LoggingContext loggingContext, UserNotificationEventType eventType)
        {
            base.OnCurrentUserNotificationEvents(loggingContext, eventType);
            _alertsStateHelper.OnCurrentUserNotificationEvents(loggingContext);
        }

        public override void OnIssueSummaryChanged(LoggingContext loggingContext, IssueSummary issueSummary)
        {
            base.OnIssueSummaryChanged(loggingContext, issueSummary);
            _alertsStateHelper.OnIssueSummaryChanged(loggingContext);

            // update the file issues lookup to show it is outdated
            _catalogHelper.HandleInitiateFileIssuesLookup(loggingContext, null);
        }

        public override void OnCurrentRestoreFileBeingProcessedChanged(LoggingContext loggingContext, RestoreFileProcessingInformation restoreFileProcessingInformation)
        {
            UiIsReadyHelper.WaitUntilUiIsReady(this, nameof(OnCurrentRestoreFileBeingProcessedChanged));
            base.OnCurrentRestoreFileBeingProcessedChanged(loggingContext, restoreFileProcessingInformation);
            _restoreStateHelper.OnCurrentRestoreFileBeingProcessedChanged(loggingContext);
        }

        public override void OnDownloadProcessingInformationChanged(LoggingContext loggingContext, TransferProcessingInformation downloadProcessingInformation)
        {
            UiIsReadyHelper.WaitUntilUiIsReady(this, nameof(OnDownloadProcessingInformationChanged));
            base.OnDownloadProcessingInformationChanged(loggingContext, downloadProcessingInformation);
            _restoreStateHelper.OnDownloadProcessingInformationChanged(loggingContext);
        }

        public override void OnJobInformationEvent(LoggingContext loggingContext, JobEventInformation eventInformation)
        {
            UiIsReadyHelper.WaitUntilUiIsReady(this, nameof(OnJobInformationEvent));
            base.OnJobInformationEvent(loggingContext, eventInformation);
            _restoreStateHelper.OnJobInformationEvent(loggingContext, eventInformation);
        }

        /// <summary>
        /// Only the current state is forwarded to the connection helper; the previous state goes to
        /// the base handler alone.
        /// </summary>
        public override void OnLocalDeviceStateChanged(LoggingContext loggingContext, LocalDeviceState currentState, LocalDeviceState previousState)
        {
            UiIsReadyHelper.WaitUntilUiIsReady(this, nameof(OnLocalDeviceStateChanged));
            base.OnLocalDeviceStateChanged(loggingContext, currentState, previousState);
            _connectionProtectionState.OnLocalDeviceStateChanged(loggingContext, currentState);
        }

        public override void OnProtectionServiceConnectivityStatusChanged(LoggingContext loggingContext, MessageConnectivityStatus connectivityStatus)
        {
            UiIsReadyHelper.WaitUntilUiIsReady(this, nameof(OnProtectionServiceConnectivityStatusChanged));
            base.OnProtectionServiceConnectivityStatusChanged(loggingContext, connectivityStatus);
            // The connectivity status is paired with the vault server state read from the service
            // when the event is handled, since the event does not carry it.
            _connectionProtectionState.OnProtectionServiceConnectivityStatusChanged(loggingContext, 
                                                                                    connectivityStatus,
                                                                                    _protectionService.VaultServerState);
        }

        public override void OnRestoreProcessingStateChanged(LoggingContext loggingContext, ProcessingState currentState, ProcessingState previousState)
        {
            UiIsReadyHelper.WaitUntilUiIsReady(this, nameof(OnRestoreProcessingStateChanged));
            base.OnRestoreProcessingStateChanged(loggingContext, currentState, previousState);
            _restoreStateHelper.OnRestoreProcessingStateChanged(loggingContext);
        }

        public override void OnScannerContextChanged(LoggingContext loggingContext, ScannerContext scannerContext)
        {
            UiIsReadyHelper.WaitUntilUiIsReady(this, nameof(OnScannerContextChanged));
            base.OnScannerContextChanged(loggingContext, scannerContext);
            _currentActivityStateHelper.OnScannerContextChanged(loggingContext, scannerContext);
        }

        public override void OnScannerProcessingStateChanged(LoggingContext loggingContext, ProcessingState currentState, ProcessingState previousState)
        {
            UiIsReadyHelper.WaitUntilUiIsReady(this, nameof(OnScannerProcessingStateChanged));
            base.OnScannerProcessingStateChanged(loggingContext, currentState, previousState);
            _currentActivityStateHelper.OnScannerProcessingStateChanged(loggingContext, currentState, previousState);
        }

        /// <summary>
        /// Upload progress updates both the connection helper and the current activity helper; only
        /// the latter receives the progress object.
        /// </summary>
        public override void OnUploadProcessingInformationChanged(LoggingContext loggingContext, TransferProcessingInformation uploadProcessingInformation)
        {
            UiIsReadyHelper.WaitUntilUiIsReady(this, nameof(OnUploadProcessingInformationChanged));
            base.OnUploadProcessingInformationChanged(loggingContext, uploadProcessingInformation);
            _connectionProtectionState.OnUploadProcessingInformationChanged(loggingContext);
            _currentActivityStateHelper.OnUploadProcessingInformationChanged(loggingContext, uploadProcessingInformation);
        }

        public override void OnLastCompleteBackupTimeChanged(LoggingContext loggingContext, DateTime dateTime)
        {
            UiIsReadyHelper.WaitUntilUiIsReady(this, nameof(OnLastCompleteBackupTimeChanged));
            base.OnLastCompleteBackupTimeChanged(loggingContext, dateTime);
            _connectionProtectionState.OnLastCompleteBackupTimeChanged(loggingContext);
        }

        public override void OnFileProcessingStateChanged(LoggingContext loggingContext, ProcessingState currentState, ProcessingState previousState)
        {
            UiIsReadyHelper.WaitUntilUiIsReady(this, nameof(OnFileProcessingStateChanged));
            base.OnFileProcessingStateChanged(loggingContext, currentState, previousState);
            _currentActivityStateHelper.OnFileProcessingStateChanged(loggingContext, currentState, previousState);
        }

        /// <summary>
        /// The count itself goes to the current activity helper; the connection helper is only told
        /// that it changed.
        /// </summary>
        public override void OnFilesRequiringProcessingCountChanged(LoggingContext loggingContext, int currentCount)
        {
            UiIsReadyHelper.WaitUntilUiIsReady(this, nameof(OnFilesRequiringProcessingCountChanged));
            base.OnFilesRequiringProcessingCountChanged(loggingContext, currentCount);
            _connectionProtectionState.OnFilesRequiringProcessingCountChanged(loggingContext);
            _currentActivityStateHelper.OnFilesRequiringProcessingCountChanged(loggingContext, currentCount);
        }

        /// <summary>
        /// Device issues go to the connection helper with the value and to the alerts helper as a
        /// bare notification.
        /// </summary>
        public override void OnDeviceLevelIssuesChanged(LoggingContext loggingContext, DeviceLevelIssues deviceLevelIssues)
        {
            UiIsReadyHelper.WaitUntilUiIsReady(this, nameof(OnDeviceLevelIssuesChanged));
            base.OnDeviceLevelIssuesChanged(loggingContext, deviceLevelIssues);

            _connectionProtectionState.OnDeviceLevelIssuesChanged(loggingContext, deviceLevelIssues);
            _alertsStateHelper.OnDeviceLevelIssuesChanged(loggingContext);
        }

        public override void OnDeviceIdChanged(LoggingContext loggingContext, object sender, EventArgs e)
        {
            base.OnDeviceIdChanged(loggingContext, sender, e);
            _alertsStateHelper.OnDeviceIdChanged(loggingContext);
        }

        public override void OnVaultEraseProcessingInformationChanged(LoggingContext loggingContext, VaultEraseProcessingInformation vaultEraseProcessingInformation)
        {
            UiIsReadyHelper.WaitUntilUiIsReady(this, nameof(OnVaultEraseProcessingInformationChanged));
            base.OnVaultEraseProcessingInformationChanged(loggingContext, vaultEraseProcessingInformation);
            _vaultEraseHelper.OnVaultEraseProcessingInformationChanged(loggingContext);
        }

        /// <summary>
        /// Vault server state changes feed the connection helper, while the state message change
        /// below feeds the alerts helper.
        /// </summary>
        public override void OnVaultServerStateChanged(LoggingContext loggingContext, VaultServerState currentState, VaultServerState previousState)
        {
            UiIsReadyHelper.WaitUntilUiIsReady(this, nameof(OnVaultServerStateChanged));
            base.OnVaultServerStateChanged(loggingContext, currentState, previousState);
            _connectionProtectionState.OnVaultServerStateChanged(loggingContext, currentState);
        }

        public override void OnVaultServerStateMessageChanged(LoggingContext loggingContext, string currentMessage, string previousMessage)
        {
            base.OnVaultServerStateMessageChanged(loggingContext, currentMessage, previousMessage);
            _alertsStateHelper.OnVaultServerStateMessageChanged(loggingContext);
        }

        /// <summary>
        /// This is invoked when the client has received activity from a remote source.
        /// Since the client could be blocked in an ANR we do not know if the client is really active or if
        /// there is just some internal race conditions in the activity list.
        /// </summary>
        public override void OnNewActivity(LoggingContext loggingContext, ActivityType activityType)
        {
            // The activity type reaches only the base handler; the recent activity helper is just
            // told that new activity arrived.
            UiIsReadyHelper.WaitUntilUiIsReady(this, nameof(OnNewActivity));
            base.OnNewActivity(loggingContext, activityType);
            _recentActivityState.OnNewActivity(loggingContext);
        }

        public override void OnNotificatonDefinitionsChanged(LoggingContext loggingContext, string contextMenuDefinition)
        {
            base.OnNotificatonDefinitionsChanged(loggingContext, contextMenuDefinition);
            _alertsStateHelper.OnNotificatonDefinitionsChanged(loggingContext, contextMenuDefinition);
        }

        /// <summary>
        /// The policy change reaches the current activity helper as a bare notification and the
        /// alerts helper with all the arguments.
        /// </summary>
        public override void OnProcessPolicySetChange(LoggingContext loggingContext, bool updated, UserPolicySettingList userPolicySettingsList, object userState)
        {
            base.OnProcessPolicySetChange(loggingContext, updated, userPolicySettingsList, userState);
            _currentActivityStateHelper.OnProcessPolicySetChange(loggingContext);
            _alertsStateHelper.OnProcessPolicySetChange(loggingContext, updated, userPolicySettingsList, userState);
        }

        public override void OnFolderSelected(LoggingContext loggingContext, string selectedFolder, object callbackArguments)
        {
            UiIsReadyHelper.WaitUntilUiIsReady(this, nameof(OnFolderSelected));
            base.OnFolderSelected(loggingContext, selectedFolder, callbackArguments);

            // The active rule set name is taken from callbackArguments only when it is a string;
            // any other type gives null and skips the root-drive check.
            String activeRuleSet = callbackArguments as String;

            using (MethodLogging logging = new MethodLogging(loggingContext, "MainBrain.OnFolderSelected"))
            {
                // A null or empty folder is answered at once with the UnableToValidateLocation
                // error and no service query.
                if (!String.IsNullOrEmpty(selectedFolder))
                {
                    if (!String.IsNullOrEmpty(activeRuleSet))
                    {
                        DirectoryInfo info = new DirectoryInfo(selectedFolder);

                        // The root test compares the text of DirectoryInfo.Root with the
                        // selection, so for the "All Files" rule set C:\ (root C:\) is refused,
                        // while C:\Users (root C:\) goes on to the service query.
                        if (!String.IsNullOrEmpty(activeRuleSet) && activeRuleSet == "All Files" && info.Root.ToString() == selectedFolder)
                        {
                            logging.Log(LogLevel.INFO, "Cannot select root drive for \"All Files\" category. Location results returned is null. selectedFolder: " + selectedFolder);

                            InvokeAction(loggingContext, new SelectFolderMessageError("ProtectTask_EditRuleDiag_LocationValidation_CannotSelectDrive", selectedFolder));
                            return;
                        }
                    }

                    // Only the one selected folder is queried and no rules are excluded; the
                    // answer returns in ValidateLocationToAddCompleted, with 0 as user state,
                    // which that callback does not read.
                    RuleQueryInput queryInput = new RuleQueryInput(locationsToQuery: new string[1] { selectedFolder }, excludedRules: null);
                    _protectionService.UserPolicyProcessingRuleQuery(loggingContext, queryInput, ValidateLocationToAddCompleted, 0);
                }
                else
                {
                    logging.Log(LogLevel.INFO, "Failure to select folder location. Location results returned is null.");
                    InvokeAction(loggingContext, new SelectFolderMessageError("ProtectTask_EditRuleDiag_UnableToValidateLocation", selectedFolder));
                    return;
                }
            }
        }

        /// <summary>
        /// Maps the rule query answer for the single queried folder to one UI message, checking in
        /// order the message outcome and output, the presence of location results, the
        /// mount-illegal flag, the path-illegal flag and then the backup inclusion rule; the first
        /// match decides.
        /// </summary>
        private void ValidateLocationToAddCompleted(MessageResponse messageResponse, RuleQueryInput input, RuleQueryOutput output, object userState)
        {
            LoggingContext loggingContext = new LoggingContext(true, "[HybridAppCommunication]", "MainBrain.ValidateLocationToAddCompleted");

            using (MethodLogging logging = new MethodLogging(loggingContext, "MainBrain.ValidateLocationToAddCompleted"))
            {
                // The folder is read from the input the service hands back, before the try, so
                // each message below can name it.
                String folderSelected = input.LocationsToQuery[0];

                try
                {
                    if (messageResponse.MessageOutcome != MessageOutcome.Normal || null == output)
                    {
                        logging.Log(LogLevel.INFO, "Failure to validate location with protection service.", 
                            String.Format("Message Outcome = {0}; Information = {1}", messageResponse.MessageOutcome, messageResponse.Information));

                        InvokeAction(loggingContext, new SelectFolderMessageError("ProtectTask_EditRuleDiag_UnableToValidateLocation", folderSelected));
                        return;
                    }

                    if (null == output.LocationResults || output.LocationResults.Length < 1)
                    {
                        logging.Log(LogLevel.INFO, "Failure to validate location with protection service. Location results returned is null.");
                        InvokeAction(loggingContext, new SelectFolderMessageError("ProtectTask_EditRuleDiag_UnableToValidateLocation", folderSelected));
                        return;
                    }

                    // check for mount influence first
                    if ((output.LocationResults[0].GlobalInfluences & EffectiveRuleSetGlobalInfluence.LocationOnMountIsIllegal) > 0)
                    {
                        // Flags are tested with a bitwise AND; a result carrying both illegal
                        // flags gets this mount error, since its test comes first.
                        InvokeAction(loggingContext, new SelectFolderMessageError("ProtectTask_EditRuleDiag_LocationValidation_DriveDoesNotSupport", folderSelected));
                        return;
                    }

                    // check for path influence second
                    if ((output.LocationResults[0].GlobalInfluences & EffectiveRuleSetGlobalInfluence.LocationPathIsIllegal) > 0)
                    {
                        InvokeAction(loggingContext, new SelectFolderMessageError("ProtectTask_EditRuleDiag_LocationValidation_IllegalPath", folderSelected));
                        return;
                    }

                    // determine if added location will result in a backup or not
                    if (output.LocationResults[0].BackupInclusionRule == InclusionRuleValue.IncludeLocation)
                    {
                        // Success is sent only when the inclusion rule is IncludeLocation; every
                        // other value gives the CanNotProtect error.
                        InvokeAction(loggingContext, new SelectFolderMessage(folderSelected));
                    }
                    else
                    {
                        InvokeAction(loggingContext, new SelectFolderMessageError("ProtectTask_EditRuleDiag_LocationValidation_CanNotProtect", folderSelected));
                    }
                }
                catch (Exception exception)
                {
                    // Any exception is logged at INFO and turned into the generic
                    // UnableToValidateLocation error for the same folder.
                    logging.LogException(LogLevel.INFO, "Unexpected exception while trying to validate a new location.", exception);

                    InvokeAction(loggingContext, new SelectFolderMessageError("ProtectTask_EditRuleDiag_UnableToValidateLocation", folderSelected));

                }
            }
        }

        /// <summary>
        /// Only the selected folder is forwarded to the restore helper; callbackArguments goes to
        /// the base handler alone.
        /// </summary>
        public override void OnRestoreLocationSelected(LoggingContext loggingContext, string selectedFolder, object callbackArguments)
        {
            UiIsReadyHelper.WaitUntilUiIsReady(this, nameof(OnRestoreLocationSelected));
            base.OnRestoreLocationSelected(loggingContext, selectedFolder, callbackArguments);
            _restoreStateHelper.OnRestoreLocationSelected(loggingContext, selectedFolder);
        }

        /// <summary>
        /// SuppressFinalize follows the usual dispose pattern; this class defines no finalizer
        /// itself.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposing more than once has no effect. The timer and the policy lookup event are
        /// released. Errors are swallowed, and the object is still marked as disposed afterwards.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                try
                {
                    if (null != _timer)
                    {
                        _timer.Dispose();
                        _timer = null;
                    }
                    // Only the timer and this event are released; the helpers built in the
                    // constructor are left as they are.
                    _policyLookupEvent.Dispose();
                }
                catch { ;}
                finally { _disposed = true; }
            }
        }

        /// <summary>
        /// The About modal is shown through the provisioning info helper after the base handler
        /// runs.
        /// </summary>
        public override void HandleOpenAboutModal(LoggingContext loggingContext)
        {
            base.HandleOpenAboutModal(loggingContext);
            _deviceProvisionInfoStateHelper.ShowAboutModal(loggingContext);
        }

        /// <summary>
        /// The event is static, so one gate is shared by every MainBrain instance; it starts
        /// closed, and once SetUiReady opens it nothing in this class closes it again.
        /// </summary>
        private static class UiIsReadyHelper
        {
            private static ManualResetEvent _event = new ManualResetEvent(false);

            public static void WaitUntilUiIsReady(BrainBase brain, string source)
            {
                // WaitOne(1000) returns false after each second without the signal, so the loop
                // logs one timing line per second and has no timeout; the calling thread is held
                // until SetUiReady runs.
                while(!_event.WaitOne(1000))
                {
                    // wait some, maybe we will never hear about it
                    brain.LogTiming($"Waiting for Ui to be Ready ({source})");
                }
            }

            /// <summary>
            /// Called at the start of HandleSetUiReady; calling it again leaves the event set.
            /// </summary>
            public static void SetUiReady()
            {
                _event.Set();
            }
        }
    }
}
