using Dalvabex.API;

namespace ui.brain.Messages
{
    /// <summary>
    /// OPEN_ABOUT_MODAL: Opens the about box with the device's provisioning information.
    /// </summary>
    public class OpenAboutModalMessage : BaseBrainUIMessage
    {
        public OpenAboutModalMessage() : base(MessageType.OPEN_ABOUT_MODAL)
        {
        }

        public string ProductName { get; set; }
        public DeviceHasBeenProvisionedOutput Provisioning { get; set; }
    }
}
