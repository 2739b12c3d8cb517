// Stand-in for the maker's messaging types: the envelope of a command and what completes it.
using System;
using System.Collections.Generic;

namespace Dalvabex.Common.Infrastructure
{
    public enum MessageOutcome
    {
        CompletedSucessfully = 0,
        Normal = CompletedSucessfully,
        Failed,
        NotConnected
    }

    public enum MessageConnectivityStatus
    {
        Unknown,
        Connected,
        ConnectionNotEstablished,
        ConnectionClosed,
        ConnectionDisposed
    }

    public class MessageResponse
    {
        public MessageOutcome MessageOutcome { get; set; }
        public string Information { get; set; }
    }

    public delegate void CommandCompletedHandler<TIn, TOut>(MessageResponse messageResponse, TIn input, TOut output, object userState);
}

namespace Dalvabex.Common.Infrastructure.Messaging
{
    public enum EventType
    {
        DCProtectUINotifications
    }

    public enum UserProcessContext
    {
        NT_AUTHORITY_SYSTEM
    }

    public class IdentityMessage
    {
        public Guid Id { get; set; }
    }

    public class NoInputMessage
    {
    }

    public class SimpleOutputMessage
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }

    public class WebProxyItem
    {
        public string Server { get; set; }
        public int Port { get; set; }
        public string ScriptLocation { get; set; }
    }

    public class ProxyContextMessage
    {
        public WebProxyItem Proxy { get; set; }
    }
}

namespace Dalvabex.Common.Infrastructure.Messaging.Restore
{
    /// <summary>
    /// Items are catalog paths; none means every file of the catalog. TargetLocation null restores to
    /// the files' own folders.
    /// </summary>
    public class RestoreOrVaultEraseRequest
    {
        public List<string> Items { get; set; } = new List<string>();
        public string TargetLocation { get; set; }
    }

    public enum SubmissionFailureReason
    {
        None,
        NothingToProcess,
        JobAlreadyRunning,
        VaultOffline,
        CatalogSyncing
    }

    public class SubmissionResult
    {
        public bool Success { get; set; }
        public Guid JobId { get; set; }
        public SubmissionFailureReason FailureReason { get; set; }
        public int TotalFiles { get; set; }
        public long TotalBytes { get; set; }
    }

    public class RestoreJobListMessage
    {
        public List<Dalvabex.Client.Infrastructure.RestoreFileProcessingInformation> Files { get; set; } = new List<Dalvabex.Client.Infrastructure.RestoreFileProcessingInformation>();
    }

    public class VaultEraseJobListMessage
    {
        public List<Dalvabex.Client.Infrastructure.FileProcessingInformation> Files { get; set; } = new List<Dalvabex.Client.Infrastructure.FileProcessingInformation>();
    }
}
