/*
 * Declares the plugin's settings under Chinese section and key names, seeding each default from
 * older English-keyed entries that BepInEx keeps as orphaned entries. Bind reads those entries
 * first, binds every setting, removes the old keys and saves, so old values carry over once and
 * the file keeps only the new keys. The Get helpers turn the list settings into trimmed arrays and
 * case-insensitive sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace ModSyncChecker {
    public sealed class SyncConfig {
        internal ConfigEntry<bool> StrictMode;
        internal ConfigEntry<bool> AllowHostForceStart;
        internal ConfigEntry<bool> AutoKickMismatch;
        internal ConfigEntry<int> KickAfterSeconds;
        internal ConfigEntry<int> InitialTimeoutSeconds;
        internal ConfigEntry<int> RetryIntervalSeconds;
        internal ConfigEntry<int> MaxRetries;
        internal ConfigEntry<string> IgnorePluginGuids;
        internal ConfigEntry<string> IgnoreNameContains;
        internal ConfigEntry<bool> IgnoreSelf;
        internal ConfigEntry<bool> ShowLobbyOverlay;
        internal ConfigEntry<bool> EnableExtraFileHashing;
        internal ConfigEntry<string> ExtraExtensions;
        internal ConfigEntry<int> MaxFileSizeMB;

        internal static SyncConfig Bind(ConfigFile config) {
            var settings = new SyncConfig();
            // This must run before the Bind calls below, since the legacy values become their
            // defaults. It is null when the orphaned entries can't be read, and then every default
            // is the built-in one.
            var legacy = GetOrphanedEntries(config);

            settings.StrictMode = config.Bind("强制规则",
                "严格模式",
                ReadLegacyBool(legacy, "Enforcement", "StrictMode", true),
                "开启后，当前房间内所有玩家都必须完成校验并显示一致，房主才能开始游戏。");
            settings.AutoKickMismatch = config.Bind("强制规则",
                "自动踢出不匹配玩家",
                ReadLegacyBool(legacy, "Enforcement", "AutoKickMismatch", false),
                "确认玩家 MOD 不一致后，是否在等待一段时间后自动将其踢出。默认关闭。");
            settings.KickAfterSeconds = config.Bind("强制规则",
                "踢出等待秒数",
                ReadLegacyInt(legacy, "Enforcement", "KickAfterSeconds", 15),
                new ConfigDescription("启用自动踢出后，从确认不一致到踢出玩家之间等待的秒数。",
                    new AcceptableValueRange<int>(1, 120)));
            // Takes no legacy value, yet its old keys AllowHostForceStart and
            // AllowUnsafeForceStart are removed below, so a value stored under them is not carried
            // over.
            settings.AllowHostForceStart = config.Bind("强制规则",
                "允许危险强制开始",
                false,
                "危险选项：允许房主在玩家待校验、无响应或 MOD 不一致时仍然强制开始。建议保持关闭。");

            settings.InitialTimeoutSeconds = config.Bind("网络校验",
                "首次超时秒数",
                ReadLegacyInt(legacy, "Network", "InitialTimeout", 5),
                new ConfigDescription("第一次校验请求发出后，等待多少秒再重试。",
                    new AcceptableValueRange<int>(1, 30)));
            settings.RetryIntervalSeconds = config.Bind("网络校验",
                "重试间隔秒数",
                ReadLegacyInt(legacy, "Network", "RetryInterval", 2),
                new ConfigDescription("后续每次校验重试之间的间隔秒数。",
                    new AcceptableValueRange<int>(1, 30)));
            settings.MaxRetries = config.Bind("网络校验",
                "最大重试次数",
                ReadLegacyInt(legacy, "Network", "MaxRetries", 2),
                new ConfigDescription("第一次请求失败后最多重试多少次；全部失败会标记为无响应。",
                    new AcceptableValueRange<int>(0, 10)));

            settings.IgnorePluginGuids = config.Bind("忽略规则",
                "忽略插件GUID",
                ReadLegacyString(legacy, "Ignore", "IgnorePluginGuids", string.Empty),
                new ConfigDescription("不参与比较的插件 GUID，多个值用英文逗号分隔。", null, "HideFromREPOConfig"));
            settings.IgnoreNameContains = config.Bind("忽略规则",
                "忽略名称关键词",
                ReadLegacyString(legacy, "Ignore", "IgnoreNameContains", string.Empty),
                new ConfigDescription("名称中包含这些关键词的 MOD 不参与比较，多个值用英文逗号分隔，不区分大小写。", null, "HideFromREPOConfig"));
            settings.IgnoreSelf = config.Bind("忽略规则",
                "忽略本插件",
                ReadLegacyBool(legacy, "Ignore", "IgnoreSelf", true),
                "不把 MOD同步检查器自身加入玩家 MOD 清单。建议保持开启。");

            // Prefers an older entry already under this Chinese section, then the English UI
            // entry, then true.
            settings.ShowLobbyOverlay = config.Bind("界面",
                "在玩家列表显示校验状态",
                ReadLegacyBool(legacy, "界面", "显示大厅校验面板", ReadLegacyBool(legacy, "UI", "ShowLobbyOverlay", true)),
                "把房主判定的 MOD 校验结果直接显示在游戏大厅每位玩家的延迟数值左侧，不创建额外常驻窗口。");

            // Like the force-start option, it reads no legacy value, while EnableExtraFileHashing
            // and EnableResourceFileHashing are removed below.
            settings.EnableExtraFileHashing = config.Bind("资源校验",
                "启用资源文件校验",
                true,
                "除已加载的插件 DLL 外，同时校验 BepInEx/plugins 下的资源文件。建议保持开启。");
            // The stored text is split and normalized by GetExtraExtensions, which always adds
            // .repobundle.
            settings.ExtraExtensions = config.Bind("资源校验",
                "资源扩展名",
                ReadLegacyString(legacy, "FileIntegrity", "ExtraExtensions", ".repobundle,.bundle,.assetbundle"),
                new ConfigDescription("需要加入校验清单的资源文件扩展名，多个值用英文逗号分隔。`.repobundle` 始终会被包含。", null, "HideFromREPOConfig"));
            settings.MaxFileSizeMB = config.Bind("资源校验",
                "最大哈希文件MB",
                ReadLegacyInt(legacy, "FileIntegrity", "MaxFileSizeMB", 512),
                new ConfigDescription("资源文件小于或等于此大小时计算完整 SHA256；更大的文件只比较文件大小。",
                    new AcceptableValueRange<int>(1, 2048)));

            // Old keys are dropped only after every ReadLegacy call and before Save, so the saved
            // file no longer lists them.
            RemoveLegacyEntries(legacy);
            try {
                config.Save();
            } catch (Exception e) {
                Plugin.Log.LogWarning($"保存中文配置失败：{e.Message}");
            }
            return settings;
        }

        /// <summary>
        /// Reads ConfigFile's non-public OrphanedEntries property by reflection; it holds file
        /// values whose keys were never bound. A missing property, a value of another type or a
        /// reflection error gives null.
        /// </summary>
        internal static Dictionary<ConfigDefinition, string> GetOrphanedEntries(ConfigFile config) {
            try {
                var property = typeof(ConfigFile).GetProperty(
                    "OrphanedEntries",
                    System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.NonPublic);
                return property != null
                    ? property.GetValue(config, null) as Dictionary<ConfigDefinition, string>
                    : null;
            } catch {
                return null;
            }
        }

        internal static string ReadLegacyString(Dictionary<ConfigDefinition, string> legacy,
            string section,
            string key,
            string fallback) {
            if (legacy == null) return fallback;
            // An existing empty value is returned as it is, not replaced by the fallback.
            if (!legacy.TryGetValue(new ConfigDefinition(section, key), out string value)) return fallback;
            return value;
        }

        internal static bool ReadLegacyBool(Dictionary<ConfigDefinition, string> legacy,
            string section,
            string key,
            bool fallback) {
            // A missing key reads as empty, which fails to parse and gives the fallback.
            // bool.TryParse accepts "true" or "False" in any case.
            return bool.TryParse(ReadLegacyString(legacy, section, key, string.Empty), out bool value)
                ? value
                : fallback;
        }

        internal static int ReadLegacyInt(Dictionary<ConfigDefinition, string> legacy,
            string section,
            string key,
            int fallback) {
            // Non-numeric text such as "5s" gives the fallback, while a number outside a setting's
            // range is passed on unchanged.
            return int.TryParse(ReadLegacyString(legacy, section, key, string.Empty), out int value)
                ? value
                : fallback;
        }

        internal static void RemoveLegacyEntries(Dictionary<ConfigDefinition, string> legacy) {
            if (legacy == null) return;
            // Removes both the keys read above and the older names AllowUnsafeForceStart and
            // EnableResourceFileHashing, which no setting reads.
            string[] enforcement = {
                "StrictMode",
                "AutoKickMismatch",
                "KickAfterSeconds",
                "AllowHostForceStart",
                "AllowUnsafeForceStart"
            };
            string[] network = { "InitialTimeout", "RetryInterval", "MaxRetries" };
            string[] ignore = { "IgnorePluginGuids", "IgnoreNameContains", "IgnoreSelf" };
            string[] ui = { "ShowLobbyOverlay" };
            string[] files = {
                "EnableExtraFileHashing",
                "EnableResourceFileHashing",
                "ExtraExtensions",
                "MaxFileSizeMB"
            };
            RemoveSectionKeys(legacy, "Enforcement", enforcement);
            RemoveSectionKeys(legacy, "Network", network);
            RemoveSectionKeys(legacy, "Ignore", ignore);
            RemoveSectionKeys(legacy, "UI", ui);
            RemoveSectionKeys(legacy, "界面", new[] { "显示大厅校验面板" });
            RemoveSectionKeys(legacy, "FileIntegrity", files);
        }

        internal static void RemoveSectionKeys(Dictionary<ConfigDefinition, string> legacy,
            string section,
            IEnumerable<string> keys) {
            // Removing a key that is not present does nothing.
            foreach (string key in keys) legacy.Remove(new ConfigDefinition(section, key));
        }

        internal HashSet<string> GetIgnoredGuids() {
            // Matching ignores case, so "mod.a" in the setting hides a plugin with GUID "Mod.A".
            return new HashSet<string>(Split(IgnorePluginGuids.Value), StringComparer.OrdinalIgnoreCase);
        }

        internal string[] GetIgnoredNameFragments() {
            return Split(IgnoreNameContains.Value);
        }

        internal HashSet<string> GetExtraExtensions() {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string item in Split(ExtraExtensions.Value)) {
                // Adds a missing leading dot, so "bundle" and ".bundle" both become ".bundle".
                string normalized = item.StartsWith(".", StringComparison.Ordinal) ? item : "." + item;
                result.Add(normalized);
            }

            // Added after the loop, so .repobundle is in the set even when the setting is empty.
            result.Add(".repobundle");
            return result;
        }

        internal static string[] Split(string value) {
            // Splits on commas, semicolons and line breaks and trims each part, so " a, ;b " gives
            // "a" and "b". Null or empty input gives an empty array.
            if (string.IsNullOrEmpty(value)) return new string[0];
            return value
                .Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .Where(x => x.Length > 0)
                .ToArray();
        }
    }
}
