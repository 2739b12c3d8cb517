/*
 * Turns the protection service's asynchronous provisioning query into a blocking call. Go starts
 * the request, waits on an event that the callback sets whether or not the call succeeded, and
 * bounds the wait by the policy's IPC timeout. A successful answer is stored on the service and
 * mapped to Provisioned or NotProvisioned; otherwise the outcome stays Unknown and the output is
 * null.
 */
using System.Threading;
using Dalvabex.API;
using Dalvabex.Client.Infrastructure.Configuration;
using Dalvabex.Common.Infrastructure;
using ui.brain.ProtectionService;

namespace ui.brain.Helpers
{
    /// <summary>
    /// Asks the protection service whether this device has been provisioned.
    /// </summary>
    public static class CheckDeviceProvisioned
    {
        /// <returns>0 (Provisioned) when provisioned, else the HasBeenProvisionedOutcome value.</returns>
        public static int Go(LoggingContext loggingContext, IProtectionService protectionService, out DeviceHasBeenProvisionedOutput deviceHasBeenProvisionedOutput)
        {
            using (MethodLogging logging = new MethodLogging(loggingContext, "CheckDeviceProvisioned.Go"))
            {
                ClientPolicySetting clientPolicySetting = DalvabexConfiguration.GetConfiguration("Policy", "ClientPolicySettings", new ClientPolicySetting());
                DeviceHasBeenProvisionedOutput output = null;
                // Set in both callback branches, so a failed call ends the wait at once instead of
                // running out the timeout.
                ManualResetEvent completed = new ManualResetEvent(false);

                protectionService.DeviceHasBeenProvisioned(loggingContext, new DeviceHasBeenProvisionedInput(), (messageResponse, input, result, userState) =>
                {
                    if (messageResponse.MessageOutcome == MessageOutcome.CompletedSucessfully)
                    {
                        output = result;
                    }
                    else
                    {
                        logging.Log(LogLevel.Error, "Failure to get message response from DeviceHasBeenProvisioned call.", "MessageOutcome is " + messageResponse.MessageOutcome);
                    }
                    completed.Set();
                }, null);

                HasBeenProvisionedOutcome outcome = HasBeenProvisionedOutcome.Unknown;
                // The policy timeout is in seconds; a setting of 10 becomes a 10000 ms wait.
                if (completed.WaitOne(clientPolicySetting.ClientTimeoutWaitForIpcSeconds * 1000) && output != null)
                {
                    protectionService.DeviceHasBeenProvisionedOutput = output;
                    outcome = output.HasBeenProvisioned ? HasBeenProvisionedOutcome.Provisioned : HasBeenProvisionedOutcome.NotProvisioned;
                }
                logging.Log(LogLevel.Info, "Device provisioning: " + outcome);

                deviceHasBeenProvisionedOutput = output;
                return (int)outcome;
            }
        }
    }
}
