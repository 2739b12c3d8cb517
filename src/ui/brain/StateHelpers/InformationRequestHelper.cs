using Dalvabex.API;
using Dalvabex.Client.Infrastructure;
using Dalvabex.Common.Infrastructure;
using ui.brain.Brains;
using ui.brain.Messages;

namespace ui.brain.StateHelpers
{
    /// <summary>
    /// Answers the page's questions about the service's state.
    /// </summary>
    public class InformationRequestHelper : StateHelper
    {
        public InformationRequestHelper(LoggingContext loggingContext, BrainBase brain)
            : base(brain, brain.ProtectionService)
        {
        }

        /// <summary>
        /// Files can be restored when the vault is online, holds files and is not being erased.
        /// </summary>
        public void HandleInitiateConfirmRestorability(LoggingContext loggingContext)
        {
            CurrentClientStatus status = _protectionService.CurrentClientStatus;
            bool restorable = _protectionService.VaultIsOnline && !IsRunning(status.VaultEraseProcessingState) && _protectionService.CatalogSummary.TotalFiles > 0;
            Send(loggingContext, new ConfirmRestorabilityMessage
            {
                Result = restorable ? RestorabilityConfirmationType.Restorable : RestorabilityConfirmationType.NotRestorable
            });
        }
    }
}
