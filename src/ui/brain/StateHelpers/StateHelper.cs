using Dalvabex.API;
using Dalvabex.Common.Infrastructure;
using ui.brain.Brains;
using ui.brain.Messages;
using ui.brain.ProtectionService;

namespace ui.brain.StateHelpers
{
    /// <summary>
    /// What the helpers share: the brain whose page they update and the service they read.
    /// </summary>
    public abstract class StateHelper
    {
        protected readonly BrainBase _brain;
        protected readonly IProtectionService _protectionService;

        protected StateHelper(BrainBase brain, IProtectionService protectionService)
        {
            _brain = brain;
            _protectionService = protectionService;
        }

        /// <summary>
        /// A disabled helper keeps its state but sends nothing to the page.
        /// </summary>
        public bool Enabled { get; set; } = true;

        protected void Send(LoggingContext loggingContext, BaseBrainUIMessage message)
        {
            if (Enabled)
            {
                _brain.InvokeAction(loggingContext, message);
            }
        }

        protected static bool IsRunning(ProcessingState state)
        {
            return state == ProcessingState.Preparing || state == ProcessingState.Processing;
        }

        /// <summary>
        /// Whether the service completed a command; a failure is logged.
        /// </summary>
        protected static bool Succeeded(LoggingContext loggingContext, string command, MessageResponse messageResponse)
        {
            if (messageResponse.MessageOutcome == MessageOutcome.CompletedSucessfully)
            {
                return true;
            }
            using (MethodLogging logging = new MethodLogging(loggingContext, command))
            {
                logging.Log(LogLevel.Warning, "The protection service did not complete " + command,
                    string.Format("Message Outcome = {0}; Information = {1}", messageResponse.MessageOutcome, messageResponse.Information));
            }
            return false;
        }
    }
}
