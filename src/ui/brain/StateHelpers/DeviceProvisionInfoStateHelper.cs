/*
 * Asks the service whether the device is provisioned and sends the answer to the page, either as
 * plain provisioning data or inside the about box message. Both public methods share
 * AskProvisioning and differ only in the message they build from the output.
 */
using System;
using Dalvabex.API;
using Dalvabex.Client.Resources;
using Dalvabex.Common.Infrastructure;
using ui.brain.Brains;
using ui.brain.Messages;
using ui.brain.ProtectionService;

namespace ui.brain.StateHelpers
{
    /// <summary>
    /// The device's provisioning information, for the page and for the about box.
    /// </summary>
    public class DeviceProvisionInfoStateHelper : StateHelper
    {
        public DeviceProvisionInfoStateHelper(LoggingContext loggingContext, BrainBase brain, IProtectionService protectionService)
            : base(brain, protectionService)
        {
        }

        public void GetProvisionInfo(LoggingContext loggingContext)
        {
            AskProvisioning(loggingContext, output => new SetDeviceProvisionMessage { Provisioning = output });
        }

        public void ShowAboutModal(LoggingContext loggingContext)
        {
            AskProvisioning(loggingContext, output => new OpenAboutModalMessage
            {
                ProductName = ResourceHelper.GetResourceString(StringNames.Res_Product_Name),
                Provisioning = output
            });
        }

        /// <summary>
        /// On success the output is stored on the service before the message is built; on failure
        /// nothing is stored or sent. The about box's product name is looked up only when the reply
        /// arrives.
        /// </summary>
        private void AskProvisioning(LoggingContext loggingContext, Func<DeviceHasBeenProvisionedOutput, BaseBrainUIMessage> message)
        {
            _protectionService.DeviceHasBeenProvisioned(loggingContext, new DeviceHasBeenProvisionedInput(), (messageResponse, input, output, userState) =>
            {
                if (Succeeded(loggingContext, "DeviceHasBeenProvisioned", messageResponse))
                {
                    _protectionService.DeviceHasBeenProvisionedOutput = output;
                    Send(loggingContext, message(output));
                }
            }, null);
        }
    }
}
