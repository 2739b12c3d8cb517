// Stand-in for the maker's configuration library: reads Dalvabex.config.json in the program's folder.
using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Dalvabex.Common.Infrastructure
{
    public static class DalvabexConfiguration
    {
        private static readonly Lazy<JObject> _settings = new Lazy<JObject>(() =>
        {
            string path = Path.Combine(AppContext.BaseDirectory, "Dalvabex.config.json");
            return File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
        });

        /// <summary>
        /// Returns the object stored under {section: {name: {...}}}, or the default where it is missing.
        /// </summary>
        public static T GetConfiguration<T>(string section, string name, T defaultValue)
        {
            JToken token = _settings.Value[section]?[name];
            return token == null ? defaultValue : token.ToObject<T>();
        }
    }
}

namespace Dalvabex.Common.Infrastructure.Configuration
{
    public class DCProtectClientSettings
    {
        public string ProtectionServiceIPAddress { get; set; } = "127.0.0.1";
        public int ProtectionServicePort { get; set; }
    }
}

namespace Dalvabex.Client.Infrastructure.Configuration
{
    public class ClientPolicySetting
    {
        public int ClientTimeoutWaitForIpcSeconds { get; set; } = 30;
    }

    public class ClientLocalConfiguration
    {
        public string HelpUrlConfigOverride { get; set; }
    }

    public class ResourceConfiguration
    {
        public string CultureInfoName { get; set; } = "en-US";
    }
}

namespace Dalvabex.Client.Infrastructure.DeviceActivation
{
    public class ActivationConfiguration
    {
        public string ActivationUrl { get; set; }
        public string ActivationCode { get; set; }
        public Guid CompanyId { get; set; }
        public bool PassphraseRequired { get; set; }
        public bool StartClientPostActivate { get; set; }
    }
}
