using Dalvabex.API;
using Dalvabex.Common;
using Dalvabex.Common.Infrastructure;
using ui.brain.ProtectionService;

namespace ui.brain
{
    /// <summary>
    /// The user policy settings as the service last gave them.
    /// </summary>
    public static class UserPolicySettings
    {
        public static IProtectionService ProtectionService { get; set; }

        public static UserPolicySettingList Current { get; private set; }

        /// <summary>
        /// Asks the service for the settings, keeps them and hands them to the handler, with updated
        /// telling whether they differ from those kept before.
        /// </summary>
        public static void ResfreshInstance(LoggingContext loggingContext, RefreshUserPolicySettingListHandler handler, object userState)
        {
            ProtectionService.GetUserPolicySettings(loggingContext, new GetUserPolicySettingInput(), (messageResponse, input, output, state) =>
            {
                bool updated = false;
                if (messageResponse.MessageOutcome == MessageOutcome.CompletedSucessfully && output != null)
                {
                    updated = Current == null || ServiceMessage.ToToken(Current).ToString() != ServiceMessage.ToToken(output).ToString();
                    Current = output;
                }
                handler(updated, Current, state);
            }, userState);
        }
    }
}
