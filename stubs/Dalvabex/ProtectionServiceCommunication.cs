// Stand-in for the maker's protection service client: commands and events as JSON lines over TCP.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using Dalvabex.API;
using Dalvabex.Common;
using Dalvabex.Common.Infrastructure;
using Dalvabex.Common.Infrastructure.Messaging;
using Dalvabex.Common.Infrastructure.Messaging.Restore;
using Dalvabex.Client.Infrastructure.Notifier;
using Newtonsoft.Json.Linq;

namespace Dalvabex.Client.Infrastructure.ProtectionService
{
    public class ProtectionServiceCommunication
    {
        private readonly LoggingContext _loggingContext;
        private readonly IPEndPoint _endPoint;
        private readonly int _timeoutMs;
        private readonly bool _reconnect;
        private readonly ConcurrentDictionary<long, Action<ServiceMessage>> _pending = new ConcurrentDictionary<long, Action<ServiceMessage>>();
        private readonly BlockingCollection<Action> _callbacks = new BlockingCollection<Action>();
        private readonly object _writeLock = new object();
        private StreamWriter _writer;
        private TcpClient _client;
        private long _nextId;
        private volatile bool _disposed;
        private SynchronizationContext _synchronizationContext;

        public ProtectionServiceCommunication(LoggingContext loggingContext, IPEndPoint endPoint, int timeoutMs, bool reconnect)
        {
            _loggingContext = loggingContext;
            _endPoint = endPoint;
            _timeoutMs = timeoutMs;
            _reconnect = reconnect;
            Activation = new ActivationCommands(this);
            Jobs = new JobCommands(this);
            Catalog = new CatalogCommands(this);
            UserPolicy = new UserPolicyCommands(this);
            Utility = new UtilityCommands(this);
            AtRestEncryptionAPI = new AtRestEncryptionCommands(this);
            Eventing = new ProtectionServiceEventing();
            Status = new ProtectionServiceStatusHolder { CurrentClientStatus = new ProtectionServiceStatus(Eventing) };
        }

        public ActivationCommands Activation { get; }
        public JobCommands Jobs { get; }
        public CatalogCommands Catalog { get; }
        public UserPolicyCommands UserPolicy { get; }
        public UtilityCommands Utility { get; }
        public AtRestEncryptionCommands AtRestEncryptionAPI { get; }
        public ProtectionServiceEventing Eventing { get; }
        public ProtectionServiceStatusHolder Status { get; }

        /// <summary>
        /// Where completions and events run; without one they run in order on a worker thread.
        /// </summary>
        public SynchronizationContext SynchronizationContext
        {
            set { _synchronizationContext = value; }
        }

        public void Start(LoggingContext loggingContext, EventType eventType, string clientName, UserProcessContext userProcessContext)
        {
            new Thread(RunCallbacks) { IsBackground = true, Name = "ProtectionService callbacks" }.Start();
            new Thread(RunConnection) { IsBackground = true, Name = "ProtectionService connection" }.Start();
        }

        /// <summary>
        /// Closes the connection and waits up to the time given for the handlers to hear of it.
        /// </summary>
        public void Dispose(LoggingContext loggingContext, int timeWillingToWaitMs)
        {
            _disposed = true;
            _client?.Close();
            var handled = new ManualResetEventSlim();
            Post(() =>
            {
                Eventing.SetConnectivity(MessageConnectivityStatus.ConnectionDisposed);
                handled.Set();
            });
            handled.Wait(timeWillingToWaitMs);
            _callbacks.CompleteAdding();
        }

        internal void Send<TIn, TOut>(LoggingContext loggingContext, string command, TIn input, CommandCompletedHandler<TIn, TOut> handler, object userState)
        {
            long id = Interlocked.Increment(ref _nextId);
            _pending[id] = reply => Post(() => handler?.Invoke(
                new MessageResponse { MessageOutcome = reply.Outcome, Information = reply.Information },
                input,
                reply.Output == null ? default(TOut) : reply.Output.ToObject<TOut>(ServiceMessage.Serializer),
                userState));
            try
            {
                lock (_writeLock)
                {
                    _writer.WriteLine(new ServiceMessage { Id = id, Command = command, Input = ServiceMessage.ToToken(input) }.ToLine());
                }
            }
            catch (Exception e)
            {
                Complete(id, new ServiceMessage { Outcome = MessageOutcome.NotConnected, Information = e.Message });
            }
        }

        private void Complete(long id, ServiceMessage reply)
        {
            if (_pending.TryRemove(id, out Action<ServiceMessage> complete))
            {
                complete(reply);
            }
        }

        private void Post(Action action)
        {
            SynchronizationContext context = _synchronizationContext;
            if (context != null)
            {
                context.Post(_ => action(), null);
            }
            else if (!_callbacks.IsAddingCompleted)
            {
                _callbacks.Add(action);
            }
        }

        private void RunCallbacks()
        {
            foreach (Action action in _callbacks.GetConsumingEnumerable())
            {
                using (var logging = new MethodLogging(_loggingContext, "ProtectionServiceCommunication.RunCallbacks"))
                {
                    try
                    {
                        action();
                    }
                    catch (Exception e)
                    {
                        logging.LogException(LogLevel.Warning, "Unhandled exception in a completion or event handler", e);
                    }
                }
            }
        }

        /// <summary>
        /// Connects, reads what the service sends until the connection ends, and tries again every
        /// second while reconnecting is asked for.
        /// </summary>
        private void RunConnection()
        {
            using (var logging = new MethodLogging(_loggingContext, "ProtectionServiceCommunication.RunConnection"))
            {
                while (!_disposed)
                {
                    bool connected = false;
                    try
                    {
                        _client = new TcpClient();
                        if (!_client.ConnectAsync(_endPoint.Address, _endPoint.Port).Wait(_timeoutMs))
                        {
                            throw new TimeoutException($"No answer from {_endPoint} within {_timeoutMs} ms");
                        }
                        var stream = _client.GetStream();
                        _writer = new StreamWriter(stream) { AutoFlush = true };
                        var reader = new StreamReader(stream);
                        connected = true;
                        Post(() => Eventing.SetConnectivity(MessageConnectivityStatus.Connected));
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            Receive(ServiceMessage.FromLine(line));
                        }
                    }
                    catch (Exception e)
                    {
                        logging.Log(connected ? LogLevel.Warning : LogLevel.Verbose, "Protection service connection ended", e.Message);
                    }
                    _writer = null;
                    foreach (long id in _pending.Keys)
                    {
                        Complete(id, new ServiceMessage { Outcome = MessageOutcome.NotConnected, Information = "Connection to the protection service ended" });
                    }
                    var status = _disposed ? MessageConnectivityStatus.ConnectionDisposed
                        : connected ? MessageConnectivityStatus.ConnectionClosed : MessageConnectivityStatus.ConnectionNotEstablished;
                    Post(() => Eventing.SetConnectivity(status));
                    if (!_reconnect)
                    {
                        return;
                    }
                    Thread.Sleep(1000);
                }
            }
        }

        private void Receive(ServiceMessage message)
        {
            if (message.Event == null)
            {
                Complete(message.Id, message);
            }
            else if (message.Event == "Status")
            {
                Post(() => Status.CurrentClientStatus.Apply((JObject)message.Value));
            }
            else
            {
                Post(() => Eventing.Raise(message.Event, message.Value));
            }
        }
    }

    public abstract class CommandGroup
    {
        private readonly ProtectionServiceCommunication _communication;

        protected CommandGroup(ProtectionServiceCommunication communication)
        {
            _communication = communication;
        }

        /// <summary>
        /// The command's name on the wire is the name of the calling method.
        /// </summary>
        protected void Send<TIn, TOut>(LoggingContext context, TIn input, CommandCompletedHandler<TIn, TOut> handler, object userState, [CallerMemberName] string command = null)
        {
            _communication.Send(context, command, input, handler, userState);
        }
    }

    public class ActivationCommands : CommandGroup
    {
        public ActivationCommands(ProtectionServiceCommunication communication) : base(communication) { }

        public void GetActivationInformation(LoggingContext context, ActivationIdentity input, CommandCompletedHandler<ActivationIdentity, ActivationInformation> handler, object userState) => Send(context, input, handler, userState);
        public void ActivateDevice(LoggingContext context, ActivationInput input, CommandCompletedHandler<ActivationInput, ActivationOutcome> handler, object userState) => Send(context, input, handler, userState);
        public void DeviceHasBeenProvisioned(LoggingContext context, DeviceHasBeenProvisionedInput input, CommandCompletedHandler<DeviceHasBeenProvisionedInput, DeviceHasBeenProvisionedOutput> handler, object userState) => Send(context, input, handler, userState);
    }

    public class JobCommands : CommandGroup
    {
        public JobCommands(ProtectionServiceCommunication communication) : base(communication) { }

        public void ForceAScanToBeScheduledImmediately(LoggingContext context, CommandCompletedHandler<EmptyMessage, SimpleStringMessage> handler, object userState) => Send(context, new EmptyMessage(), handler, userState);
        public void CancelJob(LoggingContext context, IdentityMessage input, CommandCompletedHandler<IdentityMessage, SimpleStringMessage> handler, object userState) => Send(context, input, handler, userState);
        public void CommitJobForProcessing(LoggingContext context, IdentityMessage input, CommandCompletedHandler<IdentityMessage, SimpleStringMessage> handler, object userState) => Send(context, input, handler, userState);
        public void GetActivityList(LoggingContext context, ActivityRequestMessage input, CommandCompletedHandler<ActivityRequestMessage, ActivityMessage> handler, object userState) => Send(context, input, handler, userState);
        public void GetBackupActivityFileList(LoggingContext context, JobFileListQuery input, CommandCompletedHandler<JobFileListQuery, FileProcessingJobListMessage> handler, object userState) => Send(context, input, handler, userState);
        public void GetRestoreJobFileList(LoggingContext context, JobFileListQuery input, CommandCompletedHandler<JobFileListQuery, RestoreJobListMessage> handler, object userState) => Send(context, input, handler, userState);
        public void GetVaultEraseJobFileList(LoggingContext context, JobFileListQuery input, CommandCompletedHandler<JobFileListQuery, VaultEraseJobListMessage> handler, object userState) => Send(context, input, handler, userState);
        public void SubmitRestoreRequest(LoggingContext context, RestoreOrVaultEraseRequest input, CommandCompletedHandler<RestoreOrVaultEraseRequest, SubmissionResult> handler, object userState) => Send(context, input, handler, userState);
        public void SubmitVaultEraseRequest(LoggingContext context, RestoreOrVaultEraseRequest input, CommandCompletedHandler<RestoreOrVaultEraseRequest, SubmissionResult> handler, object userState) => Send(context, input, handler, userState);
    }

    public class CatalogCommands : CommandGroup
    {
        public CatalogCommands(ProtectionServiceCommunication communication) : base(communication) { }

        public void GetFileIssueList(LoggingContext context, IssueListQuery input, CommandCompletedHandler<IssueListQuery, IssueListMessage> handler, object userState) => Send(context, input, handler, userState);
        public void PerformIssueActions(LoggingContext context, FileIssueActionMessage input, CommandCompletedHandler<FileIssueActionMessage, FileIssueActionResultMessage> handler, object userState) => Send(context, input, handler, userState);
        public void LoadCatalogLocationChildren(LoggingContext context, CatalogLocationQuery input, CommandCompletedHandler<CatalogLocationQuery, CatalogLocationList> handler, object userState) => Send(context, input, handler, userState);
        public void SearchCatalog(LoggingContext context, CatalogSearchQuery input, CommandCompletedHandler<CatalogSearchQuery, CatalogLocationList> handler, object userState) => Send(context, input, handler, userState);
    }

    public class UserPolicyCommands : CommandGroup
    {
        public UserPolicyCommands(ProtectionServiceCommunication communication) : base(communication) { }

        public void GetConfiguration(LoggingContext context, GetConfigurationInput input, CommandCompletedHandler<GetConfigurationInput, GetConfigurationOutput> handler, object userState) => Send(context, input, handler, userState);
        public void SaveConfiguration(LoggingContext context, SaveConfigurationInput input, CommandCompletedHandler<SaveConfigurationInput, SaveConfigurationOutput> handler, object userState) => Send(context, input, handler, userState);
        public void GetUserSettings(LoggingContext context, GetUserPolicySettingInput input, CommandCompletedHandler<GetUserPolicySettingInput, UserPolicySettingList> handler, object userState) => Send(context, input, handler, userState);
        public void SaveUserSettings(LoggingContext context, UserPolicySettingList input, CommandCompletedHandler<UserPolicySettingList, SimpleStringMessage> handler, object userState) => Send(context, input, handler, userState);
        public void GetUserProxy(LoggingContext context, CommandCompletedHandler<NoInputMessage, ProxyContextMessage> handler, object userState) => Send(context, new NoInputMessage(), handler, userState);
        public void SetUserProxy(LoggingContext context, WebProxyItem proxy, CommandCompletedHandler<ProxyContextMessage, SimpleOutputMessage> handler, object userState) => Send(context, new ProxyContextMessage { Proxy = proxy }, handler, userState);
        public void ProcessingRuleQuery(LoggingContext context, RuleQueryInput input, CommandCompletedHandler<RuleQueryInput, RuleQueryOutput> handler, object userState) => Send(context, input, handler, userState);
    }

    public class UtilityCommands : CommandGroup
    {
        public UtilityCommands(ProtectionServiceCommunication communication) : base(communication) { }

        public void VerifyServiceCanWriteToLocation(LoggingContext context, VerifyServiceCanWriteToLocationInput input, CommandCompletedHandler<VerifyServiceCanWriteToLocationInput, VerifyServiceCanWriteToLocationOutput> handler, object userState) => Send(context, input, handler, userState);
    }

    public class AtRestEncryptionCommands : CommandGroup
    {
        public AtRestEncryptionCommands(ProtectionServiceCommunication communication) : base(communication) { }

        public void GetAtRestEncryptionInitState(LoggingContext context, EmptyMessage input, CommandCompletedHandler<EmptyMessage, GetAtRestEncryptionStateOutput> handler, object userState) => Send(context, input, handler, userState);

        public void InitializeEncryption(LoggingContext context, GetAtRestEncryptionStateOutput currentState) => Send<GetAtRestEncryptionStateOutput, SimpleStringMessage>(context, currentState, null, null);
    }

    public class ProtectionServiceEventing
    {
        public event Action<MessageConnectivityStatus> ProtectionServiceConnectivityStatusChanged;
        public event Action HeartBeatEvent;
        public event PolicyChangedEventHandler PolicyChangedEvent;
        public event Action<UserNotificationEventType> CurrentUserNotificationEvents;
        public event Action<JobEventInformation> JobInformationEvent;
        public event Action<ActivityType> NewActivity;
        public event Action<string> NotificatonDefinitionsChanged;

        public MessageConnectivityStatus ProtectionServiceConnectivityStatus { get; private set; }

        public string CurrentNotificationDefinitions { get; private set; }

        internal void SetConnectivity(MessageConnectivityStatus status)
        {
            if (status != ProtectionServiceConnectivityStatus)
            {
                ProtectionServiceConnectivityStatus = status;
                ProtectionServiceConnectivityStatusChanged?.Invoke(status);
            }
        }

        internal void RaiseUserNotificationEvents(UserNotificationEventType eventType) => CurrentUserNotificationEvents?.Invoke(eventType);

        internal void Raise(string name, JToken value)
        {
            switch (name)
            {
                case nameof(HeartBeatEvent):
                    HeartBeatEvent?.Invoke();
                    break;
                case nameof(PolicyChangedEvent):
                    PolicyChangedEvent?.Invoke();
                    break;
                case nameof(JobInformationEvent):
                    JobInformationEvent?.Invoke(value.ToObject<JobEventInformation>(ServiceMessage.Serializer));
                    break;
                case nameof(NewActivity):
                    NewActivity?.Invoke(value.ToObject<ActivityType>(ServiceMessage.Serializer));
                    break;
                case nameof(NotificatonDefinitionsChanged):
                    CurrentNotificationDefinitions = value?.ToString();
                    NotificatonDefinitionsChanged?.Invoke(CurrentNotificationDefinitions);
                    break;
            }
        }
    }

    public class ProtectionServiceStatusHolder
    {
        public ProtectionServiceStatus CurrentClientStatus { get; internal set; }
    }
}
