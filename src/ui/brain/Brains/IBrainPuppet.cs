/*
 * Declares the host operations an IBrain reaches through its BrainPuppet property; each method
 * takes a LoggingContext and returns void. The only callback parameter is the
 * FolderSelectedDelegate passed to OpenFolderBrowser.
 */
using Dalvabex.Common.Infrastructure;
using ui.brain.Messages;
namespace ui.brain.Brains
{
    public interface IBrainPuppet
    {
        bool RequireCloseConfirmation { get; }
        void InvokeFrontEndAction(
            LoggingContext loggingContext,
            BaseBrainUIMessage message);
        void CopyToClipboard(
            LoggingContext loggingContext,
            string text);
        void OpenSupport(LoggingContext loggingContext, string url);
        void DontRequireCloseConfirmation(
            LoggingContext loggingContext);

        void CloseApp(
           LoggingContext loggingContext);
        /// <summary>
        /// callbackArguments is an untyped object handed over alongside the callback.
        /// </summary>
        void OpenFolderBrowser(
            LoggingContext loggingContext,
            FolderSelectedDelegate callback,
            object callbackArguments
            );
        void RestartApplication(
            LoggingContext loggingContext);
        void UpdateClient(
            LoggingContext loggingContext
            );
        void VisitWebsiteLink(
            LoggingContext loggingContext
        );
    }
}
