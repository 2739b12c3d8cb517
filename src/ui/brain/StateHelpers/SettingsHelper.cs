/*
 * Sends the user policy settings and the user proxy to the page, and saves the page's changes to
 * either. SendSettingsAndDefaults makes two independent requests, each sending its own message
 * only when it succeeds. The page may therefore get one, both or neither, in whatever order the
 * callbacks run. HandleSaveSettings saves the settings list and the proxy separately, each with
 * its own result message. The proxy values are checked locally before the service is called.
 */
using System;
using System.Collections.Generic;
using Dalvabex.API;
using Dalvabex.Common.Infrastructure;
using Dalvabex.Common.Infrastructure.Messaging;
using Newtonsoft.Json.Linq;
using ui.brain.Brains;
using ui.brain.Helpers;
using ui.brain.Messages;

namespace ui.brain.StateHelpers
{
    /// <summary>
    /// The user settings and the user proxy.
    /// </summary>
    public class SettingsHelper : StateHelper
    {
        public SettingsHelper(LoggingContext loggingContext, BrainBase brain)
            : base(brain, brain.ProtectionService)
        {
        }

        public void SendSettingsAndDefaults(LoggingContext loggingContext)
        {
            _protectionService.GetUserPolicySettings(loggingContext, new GetUserPolicySettingInput(), (messageResponse, input, output, userState) =>
            {
                // On failure nothing is sent for that part; Succeeded logs the failure.
                if (Succeeded(loggingContext, "GetUserPolicySettings", messageResponse))
                {
                    Send(loggingContext, new SetSettingsAndDefaultsMessage { Settings = output.Settings });
                }
            }, null);
            _protectionService.UserPolicyGetUserProxy(loggingContext, (messageResponse, input, output, userState) =>
            {
                if (Succeeded(loggingContext, "UserPolicyGetUserProxy", messageResponse))
                {
                    Send(loggingContext, new SetProxySettingsMessage { Proxy = output.Proxy });
                }
            }, null);
        }

        /// <summary>
        /// Saves {"settings": [{"Name", "RuntimeSetting"}], "proxy": {"server": "host:port", "scriptLocation"}};
        /// either part may be left out.
        /// </summary>
        public void HandleSaveSettings(LoggingContext loggingContext, JObject request)
        {
            JToken settings = request["settings"];
            // With no "settings" key, no settings are saved and no settings result is sent.
            if (settings != null)
            {
                UserPolicySettingList list = new UserPolicySettingList { Settings = settings.ToObject<List<UserPolicySetting>>() };
                _protectionService.SaveUserSettings(loggingContext, list, (messageResponse, input, output, userState) =>
                    Send(loggingContext, new SetSavingSettingsResultMessage { Success = Succeeded(loggingContext, "SaveUserSettings", messageResponse) && output.Success }), null);
            }
            // A proxy value that is missing or is not an object is skipped with no reply.
            if (request["proxy"] is JObject proxy)
            {
                SaveProxy(loggingContext, proxy);
            }
        }

        private void SaveProxy(LoggingContext loggingContext, JObject proxy)
        {
            WebProxyItem webProxyItem = new WebProxyItem { ScriptLocation = JsonParser.GetString(proxy, "scriptLocation", null) };
            if (!string.IsNullOrEmpty(webProxyItem.ScriptLocation) && !Uri.TryCreate(webProxyItem.ScriptLocation, UriKind.Absolute, out _))
            {
                Send(loggingContext, new SetSaveProxySettingsResultMessage { Result = SaveProxyResult.BadScriptLocation });
                return;
            }

            string server = JsonParser.GetString(proxy, "server", string.Empty);
            // With an empty server, Server and Port stay unset, and the item is still saved with
            // just the script location.
            if (server != string.Empty)
            {
                // "host:port" must read as the server of a URL and as nothing more.
                if (!Uri.TryCreate("http://" + server, UriKind.Absolute, out Uri serverUri) || serverUri.PathAndQuery != "/" || serverUri.Fragment != string.Empty)
                {
                    // "proxy:8080" gives host proxy and port 8080, and "proxy" alone gives port 80
                    // from the http scheme. "proxy:8080/pac" is rejected because its path is
                    // "/pac", and "proxy#x" is rejected because of its fragment.
                    Send(loggingContext, new SetSaveProxySettingsResultMessage { Result = SaveProxyResult.CantParseServer });
                    return;
                }
                webProxyItem.Server = serverUri.Host;
                webProxyItem.Port = serverUri.Port;
            }

            // Only a completed command whose output reports Success gives Success; anything else
            // gives GeneralError.
            _protectionService.UserPolicySetUserProxy(loggingContext, webProxyItem, (messageResponse, input, output, userState) =>
                Send(loggingContext, new SetSaveProxySettingsResultMessage
                {
                    Result = Succeeded(loggingContext, "UserPolicySetUserProxy", messageResponse) && output.Success ? SaveProxyResult.Success : SaveProxyResult.GeneralError
                }), null);
        }
    }
}
