/*
 * Turns the protection service's current state into a list of alerts for the page, and runs the
 * command the page picks from one of them. Every change handler at the bottom ignores its
 * arguments and calls RefreshNotifications, which rereads the service and rebuilds the whole list.
 * Each SET_ALERTS_STATE message therefore carries the complete list, not a change.
 * HandleExecuteAlertCommand maps a command name to the encryption start, the brain's puppet or the
 * brain.
 */
using System;
using Dalvabex.API;
using Dalvabex.Client.Infrastructure;
using Dalvabex.Client.Infrastructure.Configuration;
using Dalvabex.Client.Infrastructure.Notifier;
using Dalvabex.Common.Infrastructure;
using Newtonsoft.Json.Linq;
using ui.brain.Brains;
using ui.brain.Helpers;
using ui.brain.Messages;

namespace ui.brain.StateHelpers
{
    /// <summary>
    /// Builds the alerts from the service's state and runs the commands the page asks for on them.
    /// </summary>
    public class AlertsStateHelper : StateHelper
    {
        /// <summary>
        /// The logging context is not used; the helper works only through the brain and its
        /// protection service, which are handed to StateHelper.
        /// </summary>
        public AlertsStateHelper(LoggingContext loggingContext, BrainBase brain)
            : base(brain, brain.ProtectionService)
        {
        }

        /// <summary>
        /// Sends SET_ALERTS_STATE: one alert per device-level issue and per notification event, and
        /// alerts for an available update, the vault server's message, file issues and each entry of
        /// the service's notification definitions.
        /// </summary>
        public void RefreshNotifications(LoggingContext loggingContext)
        {
            SetAlertsStateMessage message = new SetAlertsStateMessage();

            DeviceLevelIssues deviceLevelIssues = _protectionService.DeviceLevelIssues;
            // Each set flag other than None yields one alert keyed "Alert_" plus the flag's name,
            // in the order Enum.GetValues returns them.
            foreach (DeviceLevelIssues issue in Enum.GetValues(typeof(DeviceLevelIssues)))
            {
                if (issue != DeviceLevelIssues.None && deviceLevelIssues.HasFlag(issue))
                {
                    message.Alerts.Add(new Alert
                    {
                        Key = "Alert_" + issue,
                        Command = issue == DeviceLevelIssues.AtRestEncryptionNotInitialized ? CommandType.InitializeARE : (CommandType?)null
                    });
                }
            }

            ClientCodeUpdate clientCodeUpdate = _protectionService.ClientCodeUpdate;
            // No alert is added when the service has no update record (null) or reports none
            // available; the alert's single value is the version string.
            if (clientCodeUpdate != null && clientCodeUpdate.UpdateAvailable)
            {
                message.Alerts.Add(NewAlert("Alert_ClientUpdateAvailable", CommandType.UpdateClient, ReplacementType.String, clientCodeUpdate.AvailableVersion));
            }

            // The vault server's message is passed through as a string value; a null or empty
            // message adds no alert.
            if (!string.IsNullOrEmpty(_protectionService.VaultServerStateMessage))
            {
                message.Alerts.Add(NewAlert("Alert_VaultServerState", null, ReplacementType.String, _protectionService.VaultServerStateMessage));
            }

            // A missing IssueSummary counts as zero issues, so only a positive count adds the
            // alert, whose command opens the file issues list.
            int fileIssueCount = _protectionService.IssueSummary?.FileIssueCount ?? 0;
            if (fileIssueCount > 0)
            {
                message.Alerts.Add(NewAlert("Alert_FileIssues", CommandType.ViewFilesWithIssues, ReplacementType.Number, fileIssueCount));
            }

            UserNotificationEventType events = _protectionService.CurrentUserNotificationEvents;
            foreach (UserNotificationEventType eventType in Enum.GetValues(typeof(UserNotificationEventType)))
            {
                if (eventType != UserNotificationEventType.None && events.HasFlag(eventType))
                {
                    // Event alerts carry two values in this order: the total file count, then the
                    // total bytes from the catalog summary.
                    Alert alert = NewAlert("Alert_" + eventType, null, ReplacementType.Number, _protectionService.CatalogSummary.TotalFiles);
                    alert.Values.Add(new AlertValue { Type = ReplacementType.Bytes, Value = _protectionService.CatalogSummary.TotalBytes });
                    message.Alerts.Add(alert);
                }
            }

            string definitions = _protectionService.CurrentNotificationDefinitions;
            // Null or empty definitions give no link alerts; otherwise the text must parse as a
            // JSON array, or JArray.Parse throws and no message is sent. A missing Title or Url
            // property casts to null.
            foreach (JToken definition in string.IsNullOrEmpty(definitions) ? new JArray() : JArray.Parse(definitions))
            {
                Alert alert = NewAlert("Alert_Link", CommandType.Url, ReplacementType.String, (string)definition["Title"]);
                alert.Url = (string)definition["Url"];
                message.Alerts.Add(alert);
            }

            // Sent once with every alert gathered above, in this order: device issues, update,
            // vault message, file issues, events, links.
            Send(loggingContext, message);
        }

        /// <summary>
        /// Runs the command named by {"command": "&lt;CommandType&gt;"}; Url opens {"url"}.
        /// </summary>
        public void HandleExecuteAlertCommand(LoggingContext loggingContext, JObject request)
        {
            using (MethodLogging logging = new MethodLogging(loggingContext, "AlertsStateHelper.HandleExecuteAlertCommand"))
            {
                // Enum.Parse is case-sensitive here and throws for a name that is not a
                // CommandType member, before the Info line is written.
                CommandType command = (CommandType)Enum.Parse(typeof(CommandType), JsonParser.GetString(request, "command", null));
                logging.Log(LogLevel.Info, "Executing alert command " + command);
                // A command with no case below does nothing.
                switch (command)
                {
                    case CommandType.InitializeARE:
                        // Reads the client policy settings from configuration, passing a new
                        // ClientPolicySetting as the default argument, and hands them to the
                        // encryption start.
                        ClientPolicySetting clientPolicySetting = DalvabexConfiguration.GetConfiguration("Policy", "ClientPolicySettings", new ClientPolicySetting());
                        InitializeAtRestEncryption.Go(loggingContext, _protectionService, clientPolicySetting, true, false);
                        break;
                    case CommandType.UpdateClient:
                        _brain.BrainPuppet.UpdateClient(loggingContext);
                        break;
                    case CommandType.Url:
                        // The URL comes from the request, not from the alerts last sent.
                        _brain.BrainPuppet.OpenSupport(loggingContext, JsonParser.GetString(request, "url", null));
                        break;
                    case CommandType.ViewFilesWithIssues:
                        _brain.HandleInitiateFileIssuesLookup(loggingContext, request);
                        break;
                }
            }
        }

        /// <summary>
        /// Each handler drops its arguments and rebuilds the full list, so a change to any one
        /// source refreshes every alert.
        /// </summary>
        public void OnCatalogSummaryChanged(LoggingContext loggingContext, CatalogSummary catalogSummary) => RefreshNotifications(loggingContext);
        public void OnClientCodeUpdateChanged(LoggingContext loggingContext) => RefreshNotifications(loggingContext);
        public void OnCurrentMessageSummaryChanged(LoggingContext loggingContext) => RefreshNotifications(loggingContext);
        public void OnCurrentUserNotificationEvents(LoggingContext loggingContext) => RefreshNotifications(loggingContext);
        public void OnDeviceIdChanged(LoggingContext loggingContext) => RefreshNotifications(loggingContext);
        public void OnDeviceLevelIssuesChanged(LoggingContext loggingContext) => RefreshNotifications(loggingContext);
        public void OnIssueSummaryChanged(LoggingContext loggingContext) => RefreshNotifications(loggingContext);
        public void OnNotificatonDefinitionsChanged(LoggingContext loggingContext, string contextMenuDefinition) => RefreshNotifications(loggingContext);
        public void OnProcessPolicySetChange(LoggingContext loggingContext, bool updated, UserPolicySettingList userPolicySettingsList, object userState) => RefreshNotifications(loggingContext);
        public void OnVaultServerStateMessageChanged(LoggingContext loggingContext) => RefreshNotifications(loggingContext);

        /// <summary>
        /// Builds an alert with exactly one typed value; callers that need more add them
        /// afterwards, as the notification event alerts do.
        /// </summary>
        private static Alert NewAlert(string key, CommandType? command, ReplacementType valueType, object value)
        {
            Alert alert = new Alert { Key = key, Command = command };
            alert.Values.Add(new AlertValue { Type = valueType, Value = value });
            return alert;
        }
    }
}
