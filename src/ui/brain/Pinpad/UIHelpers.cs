using Dalvabex.API;
using Dalvabex.Client.Resources;

namespace ui.brain.Pinpad
{
    public static class UIHelpers
    {
        /// <summary>
        /// The encryption initialization failure text with its reason, e.g. "... (NoListeningEncryptors)".
        /// </summary>
        public static string FormatEncryptionInitFailureMessage(AtRestEncryptionInitFailureReason reason)
        {
            return $"{ResourceHelper.GetResourceString(StringNames.ATREST_INIT_FAILURE)} ({reason})";
        }
    }
}
