using System.Threading;

using Dalvabex.API;
using Dalvabex.Client.Infrastructure;
using Dalvabex.Client.Infrastructure.Configuration;
using Dalvabex.Client.Infrastructure.Encryption;
using Dalvabex.Client.Infrastructure.ProtectionService;
using Dalvabex.Client.Resources;
using Dalvabex.Common.Infrastructure;

using Newtonsoft.Json.Linq;

using ui.brain.Pinpad;
using ui.brain.ProtectionService;

namespace ui.brain.Helpers
{
    /// <summary>
    /// Class to return the information for post-ua initialization
    /// </summary>
    public static class InitializeAtRestEncryption
    {
        #region Public static methods

        /// <summary>
        /// Retrieves the at-rest encryption state from the protection service and, unless the company has no keyset, initializes ARE
        /// and checks the resulting state.
        /// </summary>
        /// <param name="loggingContext">Logging context.</param>
        /// <param name="protectionServiceCommunication">Protection service communication manager.</param>
        /// <param name="clientPolicySettings">Client policy settings.</param>
        /// <param name="performVisualAreInitialization">Flag if caller expects UI behaviour.</param>
        /// <param name="performSilentAreInitialization">Flag if caller runs without UI (silent client).</param>
        /// <returns>
        /// 0 = success
        /// -4 = no response from protection service
        /// -5 = error requesting encryption init
        /// </returns>
		public static int Go(LoggingContext loggingContext, IProtectionService protectionServiceCommunication, 
			ClientPolicySetting clientPolicySettings, bool performVisualAreInitialization, bool performSilentAreInitialization)
        {
            var retVal = 0;

            using (var mLog = new MethodLogging(loggingContext, "InitializeARE.Go"))
            {
                #region Retrieve Encryption Information from service

                // Hands the caller's synchronization context to the service so the completion
                // handler can be posted back to it. The wait below blocks this thread, so that
                // context must not need this thread to run the handler.
                protectionServiceCommunication.SynchronizationContext = SynchronizationContext.Current;
                // The event is manual-reset and shared across calls, so it must be cleared before
                // each request, and so must the stored output. Otherwise a signal or a state left
                // from an earlier request would end the wait at once or be judged in place of this
                // reply.
                _GetAreStateCompleted.Reset();
                _GetAreStateOutput = null;

                // The request is asynchronous. The result arrives through
                // GetAtRestEncryptionStatePostInitCompleted, which stores it in shared static
                // state and then signals the event.
                protectionServiceCommunication.GetAtRestEncryptionInitState(loggingContext, new EmptyMessage(),
                   new CommandCompletedHandler<EmptyMessage, GetAtRestEncryptionStateOutput>(GetAtRestEncryptionStatePostInitCompleted), null);

                // Wait in milliseconds, so a policy of 30 seconds waits 30000. The wait fails
                // either on timeout or when the handler fired without storing output. A failed
                // outcome still sets the event but stores no output.
                if (!_GetAreStateCompleted.WaitOne(clientPolicySettings.ClientTimeoutWaitForIpcSeconds * 1000) || _GetAreStateOutput == null)
                {
                    FailedAreInitDueToCommTimeout(mLog, performVisualAreInitialization);
                    return -4;
                }

                #endregion Retrieve Encryption Information from service

                #region Do ARE Initialization

                // If No keyset, nothing to do further
                if (_GetAreStateOutput.InitState == AtRestEncryptionInitState.NoKeysetForCompany)
                {
                    // No keyset counts as success (0) and only logs, so the caller goes on
                    // normally.
                    var noKeysetInitMessage = ResourceHelper.GetResourceString(StringNames.ATREST_NO_EXISTING_KEYSET);
                    mLog.Log(LogLevel.Info, noKeysetInitMessage);
                    return 0;
                }

                // Do the encryption setup
                protectionServiceCommunication.InitializeEncryption(loggingContext, _GetAreStateOutput);

                // Retrieve Encryption state again to check result
                _GetAreStateCompleted.Reset();
                _GetAreStateOutput = null;

                // Re-queries the state because InitializeEncryption gives no result of its own
                // here. The reply to this second query decides the outcome.
                protectionServiceCommunication.GetAtRestEncryptionInitState(loggingContext, new EmptyMessage(),
                    new CommandCompletedHandler<EmptyMessage, GetAtRestEncryptionStateOutput>(GetAtRestEncryptionStatePostInitCompleted), null);

                // The result of this wait is ignored. The output was cleared before the query, so
                // after a timeout or a failed outcome the null check below finds nothing stored.
                _GetAreStateCompleted.WaitOne(clientPolicySettings.ClientTimeoutWaitForIpcSeconds * 1000);

                if (_GetAreStateOutput == null)
                {
                    FailedAreInitDueToCommTimeout(mLog, performVisualAreInitialization);
                    return -4;
                }

                string resultMessage;
                LogLevel logLevel;

                // Only an unexpected state gives -5. A missing keyset and the known initialization
                // errors are logged at Info and return 0.
                switch (_GetAreStateOutput.InitState)
                {
                    case AtRestEncryptionInitState.NoKeysetForCompany:
                        resultMessage = ResourceHelper.GetResourceString(StringNames.ATREST_NO_EXISTING_KEYSET);
                        // The title string is fetched but not used. Only resultMessage and
                        // logLevel decide what is logged.
                        ResourceHelper.GetResourceString(StringNames.ATREST_MESSAGE_TITLE);
                        logLevel = LogLevel.Info;
                        retVal = 0;
                        break;
                    case AtRestEncryptionInitState.ErrorIntializing:
                        // Picks a specific message for the two known failure reasons. Any other
                        // reason falls through to the general init-failure text.
                        if (_GetAreStateOutput.FailureReason == AtRestEncryptionInitFailureReason.NoFileVersionsUsingKeyset)
                        {
                            resultMessage = ResourceHelper.GetResourceString(StringNames.ATREST_NO_FILEVERSIONS_USING_KEYSET);
                        }
                        else if (_GetAreStateOutput.FailureReason == AtRestEncryptionInitFailureReason.NoListeningEncryptors)
                        {
                            resultMessage = ResourceHelper.GetResourceString(StringNames.ATREST_NO_LISTENING_ENCRYPTORS);
                        }
                        else
                        {
                            resultMessage = ResourceHelper.GetResourceString(StringNames.ATREST_INIT_FAILURE);
                        }
                        ResourceHelper.GetResourceString(StringNames.ATREST_GENERAL_ERROR);
                        logLevel = LogLevel.Info;
                        retVal = 0;
                        break;

                    default:
                        // States other than the two above are treated as real failures and logged
                        // at Error.
                        resultMessage = UIHelpers.FormatEncryptionInitFailureMessage(_GetAreStateOutput.FailureReason);
                        ResourceHelper.GetResourceString(StringNames.ATREST_MESSAGE_TITLE);
                        logLevel = LogLevel.Error;
                        retVal = -5;                        
                        break;
                }

                mLog.Log(logLevel, resultMessage);

                #endregion Do ARE Initialization
            }

            return retVal;
        }

        #endregion Public static methods

        #region Private static methods

        /// <summary>
        /// Logs failure to communication with protection service
        /// </summary>
        /// <param name="mLog">Method logging.</param>
        /// <param name="performVisualAreInitialization">Flag if caller expects UI behaviour or not.</param>
        private static void FailedAreInitDueToCommTimeout(MethodLogging mLog, bool performVisualAreInitialization)
        {
            // The flag does not change behaviour here. Both visual and silent callers only get
            // this log entry.
            mLog.Log(LogLevel.Error, "Could not initialize ARE.  Communications with Protection service failed.");
        }

        /// <summary>
        /// Handles post getting encryption setup login information from protection service
        /// </summary>
        /// <param name="messageResponse">Message response.</param>
        /// <param name="input">Service outbound data.</param>
        /// <param name="output">Service return data.</param>
        /// <param name="userState">User state data.</param>
        private static void GetAtRestEncryptionStatePostInitCompleted(MessageResponse messageResponse, EmptyMessage input, GetAtRestEncryptionStateOutput output, object userState)
        {
            // Runs on the service callback, so it builds its own logging context instead of using
            // the caller's.
            var logContext = new LoggingContext(true, @"[HybridAppStartup]", "ARE Init Completed");
            using (var mLog = new MethodLogging(logContext, "InitializeAtRestEncryption.GetAtRestEncryptionStatePostInitCompleted"))
            {
                // On a failed outcome nothing is stored, and Go cleared the output before asking.
                // The event is still set below so the waiting caller never hangs until timeout.
                if (messageResponse.MessageOutcome != MessageOutcome.CompletedSucessfully)
                {
                    mLog.Log(LogLevel.Error, "Failure to get message response from GetAtRestEncryptionState call.",
                                                string.Format("MessageOutcome is {0}", messageResponse.MessageOutcome));
                }
                else
                {
                    _GetAreStateOutput = output;
                }
                // Signal after storing the output, so the waiter sees the new value once WaitOne
                // returns.
                _GetAreStateCompleted.Set();
            }
        }

        #endregion Private static methods

        #region Private static state

        /// <summary>
        /// Holds state data across calls from protection service
        /// </summary>
        private static GetAtRestEncryptionStateOutput _GetAreStateOutput = null;

        /// <summary>
        /// Signal from Protection service handling
        /// </summary>
        private static readonly ManualResetEvent _GetAreStateCompleted = new ManualResetEvent(false);

        #endregion Private static state
    }
}
