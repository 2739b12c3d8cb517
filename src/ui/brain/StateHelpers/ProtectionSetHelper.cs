/*
 * Turns the service's user policy configuration into categories of included and excluded folders
 * for the page, and applies the page's edits to that configuration. GetPolicy reads the
 * configuration and sends each rule set as one category. HandleUpdateCategory and
 * HandleDeleteCategory both go through ChangeConfiguration. It fetches the configuration again,
 * applies the edit, saves it, reports the save result and then calls GetPolicy, so the page ends
 * up showing what the service holds. Categories and rule sets are matched only by name.
 */
using System;
using System.Linq;
using Dalvabex.API;
using Dalvabex.Common.Infrastructure;
using Newtonsoft.Json.Linq;
using ui.brain.Brains;
using ui.brain.Helpers;
using ui.brain.Messages;

namespace ui.brain.StateHelpers
{
    /// <summary>
    /// The protect set: the policy's rule sets shown as categories of included and excluded folders.
    /// </summary>
    public class ProtectionSetHelper : StateHelper
    {
        public ProtectionSetHelper(LoggingContext loggingContext, BrainBase brain)
            : base(brain, brain.ProtectionService)
        {
        }

        public void GetPolicy(LoggingContext loggingContext)
        {
            // On failure nothing is sent, apart from the warning that Succeeded logs, so the page
            // keeps whatever protect set it last received.
            _protectionService.GetUserPolicyConfiguration(loggingContext, new GetConfigurationInput(), (messageResponse, input, output, userState) =>
            {
                if (Succeeded(loggingContext, "GetUserPolicyConfiguration", messageResponse))
                {
                    // Rule set order is kept, and inclusions come before exclusions: a rule set
                    // "Docs" with included ["C:\Docs"] and excluded ["C:\Docs\Tmp"] becomes one
                    // category with two folders, the Inclusion first.
                    Send(loggingContext, new SetProtectSetMessage
                    {
                        Categories = output.Configuration.RuleSets.Select(ruleSet => new ProtectSetCategory
                        {
                            Name = ruleSet.Name,
                            Folders = ruleSet.IncludedLocations.Select(path => new ProtectSetFolder { Path = path, Type = ProtectSetType.Inclusion })
                                .Concat(ruleSet.ExcludedLocations.Select(path => new ProtectSetFolder { Path = path, Type = ProtectSetType.Exclusion }))
                                .ToList()
                        }).ToList()
                    });
                }
            }, null);
        }

        /// <summary>
        /// Adds the category {"name", "folders": [{"path", "type": "Inclusion"|"Exclusion"}]}, or
        /// replaces the one of that name.
        /// </summary>
        public void HandleUpdateCategory(LoggingContext loggingContext, JObject data)
        {
            // A folder whose type is neither Inclusion nor Exclusion ends up in neither list and
            // is dropped from the saved rule set.
            ProtectSetCategory category = data.ToObject<ProtectSetCategory>();
            RuleSet ruleSet = new RuleSet
            {
                Name = category.Name,
                IncludedLocations = category.Folders.Where(f => f.Type == ProtectSetType.Inclusion).Select(f => f.Path).ToList(),
                ExcludedLocations = category.Folders.Where(f => f.Type == ProtectSetType.Exclusion).Select(f => f.Path).ToList()
            };
            // The edit is applied to the configuration as freshly fetched rather than to anything
            // kept here, so rule sets changed elsewhere since the last GetPolicy are preserved.
            ChangeConfiguration(loggingContext, configuration =>
            {
                // Names are compared with ==, so the match is case-sensitive: "Docs" and "docs"
                // are different categories. Only the first rule set with the name is found.
                int index = configuration.RuleSets.FindIndex(r => r.Name == ruleSet.Name);
                if (index < 0)
                {
                    configuration.RuleSets.Add(ruleSet);
                }
                else
                {
                    // Replacing in place keeps the category's position in the list, while a new
                    // category is appended at the end.
                    configuration.RuleSets[index] = ruleSet;
                }
            });
        }

        /// <summary>
        /// Removes the category {"name"}.
        /// </summary>
        public void HandleDeleteCategory(LoggingContext loggingContext, JObject data)
        {
            string name = JsonParser.GetString(data, "name", null);
            // RemoveAll drops every rule set with that name. If none matches, the unchanged
            // configuration is still saved, and the result and protect set are still sent.
            ChangeConfiguration(loggingContext, configuration => configuration.RuleSets.RemoveAll(r => r.Name == name));
        }

        /// <summary>
        /// Changes the service's current configuration and saves it; SET_POLICY_SAVE_RESULT and then
        /// the protect set as it now stands follow.
        /// </summary>
        private void ChangeConfiguration(LoggingContext loggingContext, Action<PolicyConfiguration> change)
        {
            // If this fetch fails, the result is reported as Success = false, and nothing is saved
            // or refreshed.
            _protectionService.GetUserPolicyConfiguration(loggingContext, new GetConfigurationInput(), (messageResponse, input, output, userState) =>
            {
                if (!Succeeded(loggingContext, "GetUserPolicyConfiguration", messageResponse))
                {
                    Send(loggingContext, new SetPolicySaveResultMessage { Success = false });
                    return;
                }
                change(output.Configuration);
                _protectionService.SaveUserPolicyConfiguration(loggingContext, new SaveConfigurationInput { Configuration = output.Configuration }, (saveResponse, saveInput, saveOutput, saveState) =>
                {
                    // Success needs both the command to complete and the service's own Success
                    // flag.
                    Send(loggingContext, new SetPolicySaveResultMessage { Success = Succeeded(loggingContext, "SaveUserPolicyConfiguration", saveResponse) && saveOutput.Success });
                    // Runs whether or not the save worked, so after a failed save the page reverts
                    // to the service's configuration.
                    GetPolicy(loggingContext);
                }, null);
            }, null);
        }
    }
}
