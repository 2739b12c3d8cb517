// Stand-in for the protection service: listens on 127.0.0.1, answers one JSON line per command and pushes its status and events.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Dalvabex.API;
using Dalvabex.Client.Infrastructure;
using Dalvabex.Client.Infrastructure.ProtectionService;
using Dalvabex.Common;
using Dalvabex.Common.Infrastructure;
using Dalvabex.Common.Infrastructure.Configuration;
using Dalvabex.Common.Infrastructure.Messaging;
using Dalvabex.Common.Infrastructure.Messaging.Restore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ProtectionService
{
    /// <summary>
    /// One client connection at a time. Commands and each step of a background job run under one
    /// lock, which also orders what is written to the client.
    /// </summary>
    public partial class ProtectionServiceHost
    {
        private readonly LoggingContext _loggingContext = new LoggingContext(true, "[ProtectionService]", "Protection service stand-in");
        private readonly object _lock = new object();
        private readonly ServiceSettings _settings = ServiceSettings.Load();
        private readonly string _stateFile;
        private readonly string _vaultFolder;
        private readonly ServiceState _state;
        private readonly ProtectionServiceStatus _status = new ProtectionServiceStatus();
        private readonly List<ServiceMessage> _events = new List<ServiceMessage>();
        private readonly List<Thread> _workers = new List<Thread>();
        private TcpListener _listener;
        private Thread _acceptThread;
        private Timer _heartBeat;
        private TcpClient _client;
        private StreamWriter _writer;
        private JToken _lastStatus;
        private string _lastDefinitions;
        private volatile bool _stopping;

        public ProtectionServiceHost(string stateFolder)
        {
            Directory.CreateDirectory(stateFolder);
            _stateFile = Path.Combine(stateFolder, "state.json");
            _vaultFolder = Path.Combine(stateFolder, "vault");
            _state = ServiceState.Load(_stateFile);
        }

        private bool VaultIsOnline => _state.Device.HasBeenProvisioned && Directory.Exists(_vaultFolder);

        private IEnumerable<string> IncludedLocations => _state.Configuration.RuleSets.SelectMany(r => r.IncludedLocations).Distinct();

        /// <summary>
        /// Binds the listener on the address and port of Application/Settings before returning.
        /// </summary>
        public void Start()
        {
            DCProtectClientSettings settings = DalvabexConfiguration.GetConfiguration("Application", "Settings", new DCProtectClientSettings());
            _listener = new TcpListener(IPAddress.Parse(settings.ProtectionServiceIPAddress), settings.ProtectionServicePort);
            _listener.Start();
            Console.Error.WriteLine($"listening on {_listener.LocalEndpoint}");
            _acceptThread = new Thread(Accept) { IsBackground = true, Name = "ProtectionService connection" };
            _acceptThread.Start();
            _heartBeat = new Timer(_ => Publish("HeartBeatEvent", null), null, 30000, 30000);
        }

        /// <summary>
        /// Closes the listener and the current connection, and waits for the background jobs to end.
        /// </summary>
        public void Stop()
        {
            _stopping = true;
            _heartBeat?.Dispose();
            _listener?.Stop();
            Thread[] workers;
            lock (_lock)
            {
                _client?.Close();
                workers = _workers.ToArray();
            }
            _acceptThread?.Join();
            foreach (Thread worker in workers)
            {
                worker.Join();
            }
        }

        /// <summary>
        /// Takes one client after the other: pushes the status and the notification definitions, then
        /// answers each line until the client goes.
        /// </summary>
        private void Accept()
        {
            using (var logging = new MethodLogging(_loggingContext, "ProtectionServiceHost.Accept"))
            {
                while (!_stopping)
                {
                    try
                    {
                        using (TcpClient client = _listener.AcceptTcpClient())
                        {
                            var reader = new StreamReader(client.GetStream());
                            lock (_lock)
                            {
                                _client = client;
                                _writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
                                _lastStatus = null;
                                _lastDefinitions = null;
                                Publish();
                            }
                            logging.Log(LogLevel.Info, "Client connected", client.Client.RemoteEndPoint?.ToString());
                            string line;
                            while (!_stopping && (line = reader.ReadLine()) != null)
                            {
                                ServiceMessage request = null;
                                try
                                {
                                    request = ServiceMessage.FromLine(line);
                                }
                                catch (JsonException e)
                                {
                                    logging.Log(LogLevel.Warning, "Unreadable line skipped", e.Message);
                                }
                                lock (_lock)
                                {
                                    Write(request == null ? null : Answer(request));
                                    Publish();
                                }
                            }
                        }
                    }
                    catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
                    {
                        logging.Log(_stopping ? LogLevel.Verbose : LogLevel.Warning, "Connection ended", e.Message);
                    }
                    lock (_lock)
                    {
                        _writer = null;
                        _client = null;
                    }
                }
            }
        }

        private ServiceMessage Answer(ServiceMessage request)
        {
            using (var logging = new MethodLogging(_loggingContext, "ProtectionServiceHost.Answer"))
            {
                try
                {
                    logging.Log(LogLevel.Verbose, request.Command, request.Input?.ToString(Formatting.None));
                    return new ServiceMessage { Id = request.Id, Outcome = MessageOutcome.CompletedSucessfully, Output = ServiceMessage.ToToken(Execute(request)) };
                }
                catch (Exception e)
                {
                    logging.Log(LogLevel.Info, request.Command + " failed", e.Message);
                    return new ServiceMessage { Id = request.Id, Outcome = MessageOutcome.Failed, Information = e.Message };
                }
            }
        }

        private object Execute(ServiceMessage request)
        {
            return request.Command switch
            {
                "GetActivationInformation" => GetActivationInformation(Input<ActivationIdentity>(request)),
                "ActivateDevice" => ActivateDevice(Input<ActivationInput>(request)),
                "DeviceHasBeenProvisioned" => _state.Device,
                "GetAtRestEncryptionInitState" => GetAtRestEncryptionInitState(),
                "InitializeEncryption" => InitializeEncryption(),
                "ForceAScanToBeScheduledImmediately" => ForceAScanToBeScheduledImmediately(),
                "CancelJob" => CancelJob(Input<IdentityMessage>(request)),
                "CommitJobForProcessing" => CommitJobForProcessing(Input<IdentityMessage>(request)),
                "GetActivityList" => GetActivityList(Input<ActivityRequestMessage>(request)),
                "GetBackupActivityFileList" => new FileProcessingJobListMessage { Files = FilesWithoutTargets(Input<JobFileListQuery>(request).Id, ActivityType.Backup) },
                "GetRestoreJobFileList" => new RestoreJobListMessage { Files = JobFiles(Input<JobFileListQuery>(request).Id, ActivityType.Restore) },
                "GetVaultEraseJobFileList" => new VaultEraseJobListMessage { Files = FilesWithoutTargets(Input<JobFileListQuery>(request).Id, ActivityType.VaultErase) },
                "SubmitRestoreRequest" => Submit(Input<RestoreOrVaultEraseRequest>(request), ActivityType.Restore),
                "SubmitVaultEraseRequest" => Submit(Input<RestoreOrVaultEraseRequest>(request), ActivityType.VaultErase),
                "GetFileIssueList" => new IssueListMessage { Issues = _state.Issues },
                "PerformIssueActions" => PerformIssueActions(Input<FileIssueActionMessage>(request)),
                "LoadCatalogLocationChildren" => LoadCatalogLocationChildren(Input<CatalogLocationQuery>(request)),
                "SearchCatalog" => SearchCatalog(Input<CatalogSearchQuery>(request)),
                "GetConfiguration" => new GetConfigurationOutput { Configuration = _state.Configuration },
                "SaveConfiguration" => SaveConfiguration(Input<SaveConfigurationInput>(request)),
                "GetUserSettings" => new UserPolicySettingList { Settings = _state.UserSettings },
                "SaveUserSettings" => SaveUserSettings(Input<UserPolicySettingList>(request)),
                "GetUserProxy" => new ProxyContextMessage { Proxy = _state.Proxy },
                "SetUserProxy" => SetUserProxy(Input<ProxyContextMessage>(request)),
                "ProcessingRuleQuery" => ProcessingRuleQuery(Input<RuleQueryInput>(request)),
                "VerifyServiceCanWriteToLocation" => VerifyServiceCanWriteToLocation(Input<VerifyServiceCanWriteToLocationInput>(request)),
                _ => throw new InvalidOperationException($"Unknown command '{request.Command}'")
            };
        }

        private static T Input<T>(ServiceMessage request) where T : class
        {
            try
            {
                return request.Input?.ToObject<T>(ServiceMessage.Serializer) ?? throw new InvalidOperationException($"Bad input for {request.Command}: {typeof(T).Name} expected");
            }
            catch (Exception e) when (e is JsonException || e is ArgumentException)
            {
                throw new InvalidOperationException($"Bad input for {request.Command}: {e.Message}");
            }
        }

        private void Save() => _state.Save(_stateFile);

        private void Raise(string name, object value) => _events.Add(new ServiceMessage { Event = name, Value = ServiceMessage.ToToken(value) });

        private void Publish(string name, object value)
        {
            lock (_lock)
            {
                Raise(name, value);
                Publish();
            }
        }

        private void Write(ServiceMessage message)
        {
            try
            {
                if (message != null)
                {
                    _writer?.WriteLine(message.ToLine());
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                _writer = null;
            }
        }

        /// <summary>
        /// Pushes the status snapshot and the notification definitions where they differ from what
        /// was pushed last, then the raised events. Called with the lock held.
        /// </summary>
        private void Publish()
        {
            JToken status = Snapshot();
            string definitions = _state.Device.HasBeenProvisioned
                ? new JArray(new JObject { ["Title"] = "Management console", ["Url"] = _state.Device.LastActivationUrl }).ToString(Formatting.None)
                : "[]";
            if (_writer != null && !JToken.DeepEquals(status, _lastStatus))
            {
                Write(new ServiceMessage { Event = "Status", Value = _lastStatus = status });
            }
            if (_writer != null && definitions != _lastDefinitions)
            {
                Write(new ServiceMessage { Event = "NotificatonDefinitionsChanged", Value = _lastDefinitions = definitions });
            }
            _events.ForEach(Write);
            _events.Clear();
        }

        /// <summary>
        /// The jobs keep their parts of the status up to date; the rest comes from the state.
        /// </summary>
        private JToken Snapshot()
        {
            bool online = VaultIsOnline;
            bool hasLocations = IncludedLocations.Any();
            _status.DeviceId = _state.Device.DeviceId;
            _status.VaultIsOnline = online;
            _status.VaultServerState = !_state.Device.HasBeenProvisioned ? VaultServerState.Unknown : online ? VaultServerState.Online : VaultServerState.Offline;
            _status.VaultServerStateMessage = !_state.Device.HasBeenProvisioned || online ? "" : $"The vault folder {_vaultFolder} is missing.";
            _status.LocalDeviceState = !_state.Device.HasBeenProvisioned ? LocalDeviceState.NotProvisioned
                : _scan != null ? LocalDeviceState.Protecting
                : !hasLocations || _state.LastCompleteBackupTimeUtc == default ? LocalDeviceState.NotProtected
                : LocalDeviceState.Protected;
            _status.DeviceLevelIssues = (_state.EscrowedPassphraseHash != null && !_state.EncryptionInitialized ? DeviceLevelIssues.AtRestEncryptionNotInitialized : 0)
                | (_state.Device.HasBeenProvisioned && !hasLocations ? DeviceLevelIssues.NoProtectedLocations : 0);
            _status.CatalogSummary = new CatalogSummary { TotalFiles = _state.Catalog.Count, TotalBytes = _state.Catalog.Values.Sum(e => e.Size) };
            _status.IssueSummary = new IssueSummary { FileIssueCount = _state.Issues.Count };
            _status.LastCompleteBackupTimeUtc = _state.LastCompleteBackupTimeUtc;
            _status.ClientCodeUpdate = new ClientCodeUpdate { UpdateAvailable = false };
            return ServiceMessage.ToToken(_status);
        }
    }
}
