/*
 * Sends the provisioning output as its payload; a null Provisioning is written as a JSON null.
 */
using Dalvabex.API;

namespace ui.brain.Messages
{
    /// <summary>
    /// SET_DEVICE_PROVISION: The device's provisioning information.
    /// </summary>
    public class SetDeviceProvisionMessage : BaseBrainUIMessage
    {
        public SetDeviceProvisionMessage() : base(MessageType.SET_DEVICE_PROVISION)
        {
        }

        public DeviceHasBeenProvisionedOutput Provisioning { get; set; }
    }
}
