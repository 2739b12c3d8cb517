// Stand-in for the protection service: activation (it plays the management server too), encryption, policy, settings, catalog and issues.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Dalvabex.API;
using Dalvabex.Client.Infrastructure.VaultDeviceServiceReference;
using Dalvabex.Common.Infrastructure.Messaging;

namespace ProtectionService
{
    public partial class ProtectionServiceHost
    {
        private static readonly string[] _pseudoFileSystems = { "/proc", "/sys", "/dev" };

        private static string Hash(string passphrase) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(passphrase ?? "")));

        private string VaultPath(string path) => Path.Combine(_vaultFolder, path.TrimStart('/'));

        private ActivationReturnCodes CheckManagementServer(ActivationIdentity identity)
        {
            if (!Uri.TryCreate(identity?.ManagementServerUrl, UriKind.Absolute, out Uri url) || (url.Scheme != Uri.UriSchemeHttp && url.Scheme != Uri.UriSchemeHttps))
            {
                return ActivationReturnCodes.NotConnectedToManagementServer;
            }
            return !string.IsNullOrEmpty(_settings.ActivationCode) && identity.ActivationCode == _settings.ActivationCode
                ? ActivationReturnCodes.Success
                : ActivationReturnCodes.ErrorAuthenticatingWithManagementServer;
        }

        private ActivationInformation GetActivationInformation(ActivationIdentity identity)
        {
            var information = new ActivationInformation { ActivationReturnCodes = CheckManagementServer(identity) };
            if (information.ActivationReturnCodes == ActivationReturnCodes.Success && _state.EscrowedPassphraseHash != null)
            {
                information.DatabaseDeviceStatus = DatabaseDeviceStatus.Reset;
                information.ActivationEscrowMethod = ActivationEscrowMethod.Passphrase;
                information.EscrowedData = "passphrase";
            }
            return information;
        }

        private ActivationOutcome ActivateDevice(ActivationInput input)
        {
            var outcome = new ActivationOutcome { ActivationReturnCodes = CheckManagementServer(input.Identity) };
            if (outcome.ActivationReturnCodes == ActivationReturnCodes.Success && _state.EscrowedPassphraseHash != null && Hash(input.Passphrase) != _state.EscrowedPassphraseHash)
            {
                outcome.ActivationReturnCodes = ActivationReturnCodes.BadPassphrase;
            }
            if (outcome.ActivationReturnCodes != ActivationReturnCodes.Success)
            {
                return outcome;
            }
            if (_state.EscrowedPassphraseHash == null && input.Information?.ActivationEscrowMethod == ActivationEscrowMethod.Passphrase)
            {
                _state.EscrowedPassphraseHash = Hash(input.Passphrase);
            }
            _state.Device.HasBeenProvisioned = true;
            _state.Device.DeviceId ??= Guid.NewGuid().ToString();
            _state.Device.MachineName = input.Identity.MachineName;
            _state.Device.LastActivationUrl = input.Identity.ManagementServerUrl;
            _state.Device.ActivationTimeUtc = DateTime.UtcNow;
            Directory.CreateDirectory(_vaultFolder);
            Save();
            return outcome;
        }

        private GetAtRestEncryptionStateOutput GetAtRestEncryptionInitState() => new GetAtRestEncryptionStateOutput
        {
            InitState = _state.EscrowedPassphraseHash == null ? AtRestEncryptionInitState.NoKeysetForCompany
                : _state.EncryptionInitialized ? AtRestEncryptionInitState.Initialized
                : AtRestEncryptionInitState.NotInitialized
        };

        private SimpleStringMessage InitializeEncryption()
        {
            if (_state.EscrowedPassphraseHash == null)
            {
                return new SimpleStringMessage { Success = false, Value = "No passphrase was escrowed, so there is no keyset to initialize" };
            }
            _state.EncryptionInitialized = true;
            Save();
            return new SimpleStringMessage { Success = true, Value = "At-rest encryption initialized" };
        }

        private SaveConfigurationOutput SaveConfiguration(SaveConfigurationInput input)
        {
            List<RuleSet> ruleSets = input.Configuration?.RuleSets;
            if (ruleSets == null || ruleSets.Any(r => string.IsNullOrWhiteSpace(r?.Name)))
            {
                return new SaveConfigurationOutput { Success = false };
            }
            foreach (RuleSet ruleSet in ruleSets)
            {
                ruleSet.IncludedLocations ??= new List<string>();
                ruleSet.ExcludedLocations ??= new List<string>();
            }
            _state.Configuration = input.Configuration;
            Save();
            Raise("PolicyChangedEvent", null);
            return new SaveConfigurationOutput { Success = true };
        }

        private RuleQueryOutput ProcessingRuleQuery(RuleQueryInput input)
        {
            string[] excludedRules = input.ExcludedRules ?? new string[0];
            List<string> excluded = _state.Configuration.RuleSets.Where(r => !excludedRules.Contains(r.Name)).SelectMany(r => r.ExcludedLocations).Select(Paths.OnDisk).ToList();
            return new RuleQueryOutput
            {
                LocationResults = (input.LocationsToQuery ?? new string[0]).Select(location =>
                {
                    string onDisk = Paths.OnDisk(location ?? "");
                    bool pseudo = _pseudoFileSystems.Any(p => Paths.IsAtOrUnder(onDisk, p));
                    bool missing = !Directory.Exists(onDisk) && !File.Exists(onDisk);
                    return new LocationResult
                    {
                        Location = location,
                        GlobalInfluences = (pseudo ? EffectiveRuleSetGlobalInfluence.LocationOnMountIsIllegal : 0) | (missing ? EffectiveRuleSetGlobalInfluence.LocationPathIsIllegal : 0),
                        BackupInclusionRule = excluded.Any(e => Paths.IsAtOrUnder(onDisk, e)) ? InclusionRuleValue.ExcludeLocation : InclusionRuleValue.IncludeLocation
                    };
                }).ToArray()
            };
        }

        private SimpleStringMessage SaveUserSettings(UserPolicySettingList input)
        {
            foreach (UserPolicySetting setting in input.Settings.Where(s => s?.Name != null))
            {
                UserPolicySetting stored = _state.UserSettings.FirstOrDefault(s => s.Name == setting.Name);
                if (stored == null)
                {
                    stored = new UserPolicySetting { Name = setting.Name, DefaultSetting = setting.DefaultSetting };
                    _state.UserSettings.Add(stored);
                }
                stored.RuntimeSetting = setting.RuntimeSetting;
            }
            Save();
            return new SimpleStringMessage { Success = true, Value = $"{input.Settings.Count} setting(s) saved" };
        }

        private SimpleOutputMessage SetUserProxy(ProxyContextMessage input)
        {
            _state.Proxy = input.Proxy;
            Save();
            return new SimpleOutputMessage { Success = true, Message = input.Proxy == null ? "Proxy removed" : "Proxy saved" };
        }

        private VerifyServiceCanWriteToLocationOutput VerifyServiceCanWriteToLocation(VerifyServiceCanWriteToLocationInput input)
        {
            try
            {
                string probe = Path.Combine(Paths.OnDisk(input.Location), ".write-check-" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(probe, "");
                File.Delete(probe);
                return new VerifyServiceCanWriteToLocationOutput { CanWrite = true };
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
            {
                return new VerifyServiceCanWriteToLocationOutput { CanWrite = false };
            }
        }

        /// <summary>
        /// Every file of the catalog and every folder above them (Size the sum below it), folders first.
        /// </summary>
        private List<CatalogLocation> CatalogLocations()
        {
            var folders = new SortedDictionary<string, CatalogLocation>(StringComparer.Ordinal);
            var files = new List<CatalogLocation>();
            foreach (KeyValuePair<string, CatalogEntry> entry in _state.Catalog.OrderBy(e => e.Key, StringComparer.Ordinal))
            {
                files.Add(new CatalogLocation { Path = entry.Key, Name = Paths.Name(entry.Key), Size = entry.Value.Size, LastModifiedUtc = entry.Value.LastModifiedUtc });
                for (string folder = Paths.Parent(entry.Key); folder != "/"; folder = Paths.Parent(folder))
                {
                    if (!folders.TryGetValue(folder, out CatalogLocation location))
                    {
                        folders.Add(folder, location = new CatalogLocation { Path = folder, Name = Paths.Name(folder), IsFolder = true });
                    }
                    location.Size += entry.Value.Size;
                    location.LastModifiedUtc = entry.Value.LastModifiedUtc > location.LastModifiedUtc ? entry.Value.LastModifiedUtc : location.LastModifiedUtc;
                }
            }
            return folders.Values.Concat(files).ToList();
        }

        private CatalogLocationList LoadCatalogLocationChildren(CatalogLocationQuery query)
        {
            string folder = (query.Path ?? "").TrimEnd('/');
            folder = folder.Length == 0 ? "/" : folder;
            return new CatalogLocationList { Locations = CatalogLocations().Where(l => Paths.Parent(l.Path) == folder).ToList() };
        }

        private CatalogLocationList SearchCatalog(CatalogSearchQuery query)
        {
            if (string.IsNullOrWhiteSpace(query.SearchText))
            {
                throw new InvalidOperationException("The search text is empty");
            }
            if (_scan != null || _runningJob?.Type == ActivityType.VaultErase)
            {
                return new CatalogLocationList { CatalogIsSyncing = true };
            }
            return new CatalogLocationList { Locations = CatalogLocations().Where(l => l.Name.Contains(query.SearchText, StringComparison.OrdinalIgnoreCase)).ToList() };
        }

        /// <summary>
        /// Copies a file into the vault and records it in the catalog; answers why it could not, or null.
        /// </summary>
        private string BackUp(string path)
        {
            if (!VaultIsOnline)
            {
                return "The vault is offline";
            }
            try
            {
                string vaultFile = VaultPath(path);
                Directory.CreateDirectory(Path.GetDirectoryName(vaultFile));
                File.Copy(Paths.OnDisk(path), vaultFile, true);
                FileInfo info = Paths.Target(Paths.OnDisk(path));
                _state.Catalog[path] = new CatalogEntry { Size = info.Length, LastModifiedUtc = info.LastWriteTimeUtc };
                _state.Issues.RemoveAll(i => i.FilePath == path);
                return null;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// Records (or renews) the issue of a file unless its path was ignored; answers whether it did.
        /// </summary>
        private bool AddIssue(string path, string reason)
        {
            if (_state.IgnoredPaths.Contains(path))
            {
                return false;
            }
            FileIssue issue = _state.Issues.FirstOrDefault(i => i.FilePath == path);
            if (issue == null)
            {
                _state.Issues.Add(issue = new FileIssue { Id = Guid.NewGuid(), FilePath = path });
            }
            issue.Reason = reason;
            issue.TimeUtc = DateTime.UtcNow;
            return true;
        }

        private FileIssueActionResultMessage PerformIssueActions(FileIssueActionMessage input)
        {
            int resolved = 0;
            foreach (FileIssue issue in _state.Issues.Where(i => input.IssueIds.Contains(i.Id)).ToList())
            {
                if (input.Action == FileIssueAction.Ignore)
                {
                    _state.IgnoredPaths.Add(issue.FilePath);
                    _state.Issues.Remove(issue);
                }
                else if (BackUp(issue.FilePath) is string reason)
                {
                    AddIssue(issue.FilePath, reason);
                    continue;
                }
                resolved++;
            }
            Save();
            return new FileIssueActionResultMessage { IssuesResolved = resolved };
        }
    }
}
