// Stand-in for the protection service: what it keeps in its state folder (state.json), and how it finds paths on disk.
using System;
using System.Collections.Generic;
using System.IO;
using Dalvabex.API;
using Dalvabex.Client.Infrastructure;
using Dalvabex.Client.Infrastructure.Policy;
using Dalvabex.Common.Infrastructure.Messaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace ProtectionService
{
    internal class CatalogEntry
    {
        public long Size { get; set; }
        public DateTime LastModifiedUtc { get; set; }
    }

    /// <summary>
    /// An activity and its files (TargetPath is set for a restore only).
    /// </summary>
    internal class StoredActivity
    {
        public ActivityInformation Information { get; set; }
        public List<RestoreFileProcessingInformation> Files { get; set; } = new List<RestoreFileProcessingInformation>();
    }

    internal class ServiceState
    {
        private static readonly JsonSerializerSettings _settings = new JsonSerializerSettings
        {
            Converters = { new StringEnumConverter() },
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            Formatting = Formatting.Indented
        };

        public DeviceHasBeenProvisionedOutput Device { get; set; } = new DeviceHasBeenProvisionedOutput();
        public string EscrowedPassphraseHash { get; set; }
        public bool EncryptionInitialized { get; set; }
        public PolicyConfiguration Configuration { get; set; } = new PolicyConfiguration { RuleSets = { new RuleSet { Name = "All Files" } } };
        public List<UserPolicySetting> UserSettings { get; set; } = new List<UserPolicySetting>
        {
            new UserPolicySetting { Name = UserPolicySettingNames.IsCentrallyManagedDevice, RuntimeSetting = "false", DefaultSetting = "false" },
            new UserPolicySetting { Name = UserPolicySettingNames.AllowVaultErase, RuntimeSetting = "true", DefaultSetting = "true" }
        };
        public WebProxyItem Proxy { get; set; }
        public Dictionary<string, CatalogEntry> Catalog { get; set; } = new Dictionary<string, CatalogEntry>();
        public List<FileIssue> Issues { get; set; } = new List<FileIssue>();
        public List<string> IgnoredPaths { get; set; } = new List<string>();
        public List<StoredActivity> Activities { get; set; } = new List<StoredActivity>();
        public DateTime LastCompleteBackupTimeUtc { get; set; }

        public static ServiceState Load(string file)
        {
            return File.Exists(file) ? JsonConvert.DeserializeObject<ServiceState>(File.ReadAllText(file), _settings) : new ServiceState();
        }

        public void Save(string file)
        {
            File.WriteAllText(file + ".tmp", JsonConvert.SerializeObject(this, _settings));
            File.Move(file + ".tmp", file, true);
        }
    }

    internal static class Paths
    {
        private const string Volumes = "/Volumes/";

        /// <summary>
        /// Where a path given as on a Mac lies on this machine: "/Volumes/name/rest" is "/rest" when
        /// no "/Volumes/name" folder exists here (the boot volume is mounted at "/").
        /// </summary>
        public static string OnDisk(string path)
        {
            if (path != null && path.StartsWith(Volumes, StringComparison.Ordinal))
            {
                int end = path.IndexOf('/', Volumes.Length);
                if (!Directory.Exists(end < 0 ? path : path.Substring(0, end)))
                {
                    return end < 0 ? "/" : path.Substring(end);
                }
            }
            return path;
        }

        /// <summary>
        /// The file a path names, after its symbolic links (Exists false when the target is missing).
        /// </summary>
        public static FileInfo Target(string path)
        {
            var info = new FileInfo(path);
            return info.LinkTarget == null ? info : info.ResolveLinkTarget(true) as FileInfo ?? info;
        }

        public static bool IsAtOrUnder(string path, string folder)
        {
            string root = folder.TrimEnd('/');
            return path == folder || path == root || path.StartsWith(root + "/", StringComparison.Ordinal);
        }

        public static string Parent(string path)
        {
            int slash = path.LastIndexOf('/');
            return slash <= 0 ? "/" : path.Substring(0, slash);
        }

        public static string Name(string path) => path.Substring(path.LastIndexOf('/') + 1);
    }
}
