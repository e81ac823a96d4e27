/*
 * Builds the custom-title plugin at startup and keeps its enabled flag in step with app settings.
 * The constructor first pushes the current settings snapshot's flag into the recent-file
 * retriever. It then relocates a rule file left in the data directory to the retriever's local
 * rules path, and writes default rule content there if that path still has no file. Last, it
 * subscribes so later settings changes reach the same flag. Dispose releases that subscription and
 * the custom-title retriever.
 */
using System;
using System.IO;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;

namespace Plugins.CustomTitle
{
    [Plugin]
    public class CustomTitlePlugin : IDisposable
    {
        private readonly CustomTitleRetreiver _customTitleRetreiver;
        private readonly JumpListRecentFileRetriever _jumpListRecentFileRetriever;
        private readonly IDisposable _subscription;

        public CustomTitlePlugin(GlobalAppSettings appSettings, JumpListRecentFileRetriever jumpListRecentFileRetriever, CustomTitleRetreiver customTitleRetreiver)
        {
            _jumpListRecentFileRetriever = jumpListRecentFileRetriever;

            var settingsSnapshot = appSettings.GetSnapshot();

            // Applied from the snapshot before the subscription exists, so the retriever has the
            // current value from the start rather than waiting for a change.
            ApplyIsEnabledFromSettings(settingsSnapshot);

            _customTitleRetreiver = customTitleRetreiver;

            // Runs before CreateRuleFileIfMissing, so a moved user file takes the target path and
            // no default is written over it.
            MoveFileIfNeeded(Path.Combine(settingsSnapshot.DataDir(), "custom-title.ruleset.xml"), _customTitleRetreiver.GetLocalRulesFilePath());

            CreateRuleFileIfMissing(_customTitleRetreiver.GetLocalRulesFilePath());

            _subscription = appSettings.SafeSubscribe(ApplyIsEnabledFromSettings);
        }

        private void ApplyIsEnabledFromSettings(IGlobalAppSettingsSnapshot settings)
        {
            // A missing or null setting counts as disabled.
            var isEnabled = settings.Get<bool?>(Consts.IsCustomTitleEnabled) ?? false;
            _jumpListRecentFileRetriever.SetIsEnabled(isEnabled);
        }

        /// <summary>
        /// Case by case: if the source holds only the default content, it is deleted and the target
        /// is left alone. If the target exists with default content, the source replaces it. If the
        /// target exists with other content, both files stay. If there is no target, the source is
        /// moved there. Any IO failure is logged and not rethrown.
        /// </summary>
        private void MoveFileIfNeeded(string sourceRuleFilePath, string targetRuleFilePath)
        {
            if (!File.Exists(sourceRuleFilePath))
            {
                return;
            }
            try
            {
                if (File.ReadAllText(sourceRuleFilePath) == Resource.RulesFileContent)
                {
                    File.Delete(sourceRuleFilePath);
                }
                else if (File.Exists(targetRuleFilePath))
                {
                    if (File.ReadAllText(targetRuleFilePath) == Resource.RulesFileContent)
                    {
                        File.Delete(targetRuleFilePath);
                        File.Move(sourceRuleFilePath, targetRuleFilePath);
                    }
                }
                else
                {
                    EnsureParentFolderExists(targetRuleFilePath);
                    File.Move(sourceRuleFilePath, targetRuleFilePath);
                }
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
        }

        /// <summary>
        /// Writes the default rules only when no file exists, so user edits at this path are kept;
        /// failures are logged, not thrown.
        /// </summary>
        private void CreateRuleFileIfMissing(string ruleFilePath)
        {
            try
            {
                if (File.Exists(ruleFilePath))
                    return;

                EnsureParentFolderExists(ruleFilePath);
                File.WriteAllText(ruleFilePath, Resource.RulesFileContent);

                ApplicationLog.WriteInfo("Found user rule set at {0}.", ruleFilePath);
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
        }

        private static void EnsureParentFolderExists(string targetPath)
        {
            var parentFolder = Path.GetDirectoryName(targetPath);
            // GetDirectoryName gives null for a root path, so no folder is created then.
            if (parentFolder != null && !Directory.Exists(parentFolder))
                Directory.CreateDirectory(parentFolder);
        }

        public void Dispose()
        {
            _subscription.Dispose();
            _customTitleRetreiver.Dispose();
        }
    }
}
