/*
 * Gathers the local mod manifest in two stages. EnsureStarted copies loaded plugin metadata into
 * plain snapshots on the calling thread, skipping ignored GUIDs and name fragments, and adds
 * matching resource files under the plugins folder when that option is enabled. Collect then
 * hashes each snapshot on a thread-pool task and hands the entries to ModManifest.TryCreate. Poll
 * or EnsureReadyBlocking moves the task's outcome into _result or _error, and once either is set,
 * both methods leave them unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Bootstrap;

namespace ModSyncChecker {
    public sealed class ModManifestCollector {
        internal readonly SyncConfig _config;
        internal Task<CollectionResult> _task;
        internal ModManifest _result;
        internal string _error;
        /// <summary>
        /// Set before any work, so a second EnsureStarted call does nothing, even when the first
        /// one failed.
        /// </summary>
        internal bool _started;

        internal ModManifestCollector(SyncConfig config) {
            _config = config;
        }

        internal bool IsReady => _result != null;

        internal bool IsFailed => _error != null;

        internal string Error => _error;

        internal ModManifest Result => _result;

        internal void EnsureStarted() {
            if (_started) return;
            _started = true;

            try {
                var snapshots = new List<PluginSnapshot>();
                HashSet<string> ignoredGuids = _config.GetIgnoredGuids();
                string[] ignoredNames = _config.GetIgnoredNameFragments();
                // Only values copied into snapshots reach the background task, so Collect works
                // from strings, GUIDs and file paths rather than plugin objects.
                foreach (BepInEx.PluginInfo pluginInfo in Chainloader.PluginInfos.Values) {
                    if (pluginInfo == null || pluginInfo.Metadata == null) continue;
                    string guid = pluginInfo.Metadata.GUID ?? string.Empty;
                    string name = pluginInfo.Metadata.Name ?? string.Empty;
                    if (_config.IgnoreSelf.Value &&
                        string.Equals(guid, PluginInfo.Guid, StringComparison.OrdinalIgnoreCase)) {
                        continue;
                    }
                    if (ignoredGuids.Contains(guid)) continue;
                    if (ignoredNames.Any(fragment => name.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0)) {
                        continue;
                    }

                    // With no plugin instance there is no assembly. If the plugin's file also
                    // can't be hashed, its content ID ends up as just "metadata:".
                    Assembly assembly = pluginInfo.Instance != null ? pluginInfo.Instance.GetType().Assembly : null;
                    // Each text field is cut to the message-code limits. MaxHashBytes is unlimited
                    // because the size cap in BuildContentId applies only to resources.
                    snapshots.Add(new PluginSnapshot {
                        Guid = Bound(guid, MessageCodes.MaxGuidLength),
                        Name = Bound(name, MessageCodes.MaxNameLength),
                        Version = Bound(pluginInfo.Metadata.Version != null ? pluginInfo.Metadata.Version.ToString() : string.Empty,
                            MessageCodes.MaxVersionLength),
                        Location = pluginInfo.Location,
                        ModuleVersionId = assembly != null ? assembly.ManifestModule.ModuleVersionId : Guid.Empty,
                        AssemblyFullName = assembly != null ? assembly.FullName : string.Empty,
                        IsResource = false,
                        MaxHashBytes = long.MaxValue
                    });
                }

                int pluginCount = snapshots.Count;
                int resourceCount = 0;
                if (_config.EnableExtraFileHashing.Value) {
                    resourceCount = AddResourceSnapshots(snapshots, ignoredGuids, ignoredNames);
                }

                // Exceptions thrown inside Collect stay in the task and surface later in Poll or
                // EnsureReadyBlocking.
                _task = Task.Run(() => Collect(snapshots));
                Plugin.Log.LogInfo($"Manifest collection started: {pluginCount} plugins, {resourceCount} resource files.");
            } catch (Exception e) {
                Fail(e.GetType().Name);
            }
        }

        internal void Poll() {
            // Returns quietly while the task is still running, so callers can poll repeatedly.
            if (_task == null || !_task.IsCompleted || _result != null || _error != null) return;

            try {
                // GetResult rethrows a faulted task's own exception rather than an
                // AggregateException, so the recorded error is that exception's type name.
                CollectionResult result = _task.GetAwaiter().GetResult();
                if (result.Manifest == null) {
                    Fail(result.Error ?? "manifest-failed");
                    return;
                }

                _result = result.Manifest;
                Plugin.Log.LogInfo($"Manifest ready: {_result.Entries.Count} entries, fp={Prefix(_result.Fingerprint, 8)}");
            } catch (Exception e) {
                Fail(e.GetType().Name);
            }
        }

        /// <summary>
        /// Blocks the calling thread until hashing ends. If starting failed, _task is null and the
        /// error is already set.
        /// </summary>
        internal void EnsureReadyBlocking() {
            EnsureStarted();
            if (_task == null || _result != null || _error != null) return;
            try {
                // When the task faulted, Wait throws AggregateException and that name is recorded;
                // otherwise Poll stores the manifest or TryCreate's error code.
                _task.Wait();
                Poll();
            } catch (Exception e) {
                Fail(e.GetType().Name);
            }
        }

        internal void Fail(string error) {
            // Null or empty reasons become "manifest-failed", so IsFailed is true after any call.
            _error = string.IsNullOrEmpty(error) ? "manifest-failed" : error;
            Plugin.Log.LogError("Manifest collection failed: " + _error);
        }

        /// <summary>
        /// TryCreate's refusals, such as "duplicate-guid:x", come back in Error rather than as
        /// exceptions, and Manifest is set only on success.
        /// </summary>
        internal static CollectionResult Collect(IReadOnlyList<PluginSnapshot> snapshots) {
            var entries = new List<ModManifestEntry>(snapshots.Count);
            for (int i = 0; i < snapshots.Count; i++) {
                PluginSnapshot plugin = snapshots[i];
                entries.Add(new ModManifestEntry(plugin.Guid, plugin.Name, plugin.Version, BuildContentId(plugin)));
            }

            if (!ModManifest.TryCreate(entries, out ModManifest manifest, out string error)) {
                return new CollectionResult {
                    Error = error
                };
            }

            return new CollectionResult {
                Manifest = manifest
            };
        }

        /// <summary>
        /// A readable file gives "sha256:" plus its hex digest, except that a resource larger than
        /// MaxHashBytes gives its size: a 600 MB bundle under a 512 MB cap becomes
        /// "size-only:629145600". If the file is missing or reading throws, resources become
        /// "resource-unreadable". Plugins with a module version ID become "mvid:" plus its
        /// lowercase hyphenated form, and all others become "metadata:" plus the assembly name, cut
        /// to length.
        /// </summary>
        internal static string BuildContentId(PluginSnapshot plugin) {
            if (!string.IsNullOrEmpty(plugin.Location) && File.Exists(plugin.Location)) {
                try {
                    if (plugin.IsResource) {
                        long length = new FileInfo(plugin.Location).Length;
                        if (length > plugin.MaxHashBytes) return "size-only:" + length;
                    }
                    return HashUtil.ComputeFileHash(plugin.Location);
                } catch (Exception e) {
                    Plugin.Log.LogWarning($"DLL hash failed for {plugin.Guid}: {e.Message}");
                }
            }

            if (plugin.IsResource) return "resource-unreadable";
            if (plugin.ModuleVersionId != Guid.Empty) return "mvid:" + plugin.ModuleVersionId.ToString("D").ToLowerInvariant();
            return Bound("metadata:" + (plugin.AssemblyFullName ?? string.Empty), MessageCodes.MaxContentIdLength);
        }

        /// <summary>
        /// Null becomes empty, and longer text is cut to maxLength UTF-16 chars: "abcdef" with 4
        /// gives "abcd".
        /// </summary>
        internal static string Bound(string value, int maxLength) {
            if (value == null) value = string.Empty;
            return value.Length <= maxLength ? value : value.Substring(0, maxLength);
        }

        internal static string Prefix(string value, int length) {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            return value.Length <= length ? value : value.Substring(0, length);
        }

        internal int AddResourceSnapshots(List<PluginSnapshot> snapshots, HashSet<string> ignoredGuids, string[] ignoredNames) {
            string root = Paths.PluginPath;
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return 0;

            HashSet<string> extensions = _config.GetExtraExtensions();
            // MaxFileSizeMB is raised to at least 1 and multiplied as a long, so 2048 gives
            // 2147483648 bytes without int overflow, and 512 gives 536870912.
            long maxBytes = Math.Max(1, _config.MaxFileSizeMB.Value) * 1024L * 1024L;
            int added = 0;
            foreach (string file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)) {
                string extension = Path.GetExtension(file);
                // Path.GetExtension returns the extension with its dot, matching the dotted forms
                // from GetExtraExtensions, and the set ignores case.
                if (!extensions.Contains(extension)) continue;

                string relativePath = MakeRelativePath(root, file).Replace('\\', '/');
                ResourcePackageInfo package = ReadNearbyPackageInfo(root, file);
                string fileName = Path.GetFileName(file);
                // The GUID uses the package name and the file's path inside the package, not the
                // package's folder name; without a package name it uses the path under plugins.
                string packageName = string.IsNullOrEmpty(package.Name) ? relativePath
                    : package.Name + "/" + MakeRelativePath(package.Directory, file).Replace('\\', '/');
                // Lowercased so the GUID ignores path case: package "Pack" with "Assets/A.bundle"
                // inside gives "resource:pack/assets/a.bundle".
                string guid = "resource:" + packageName.ToLowerInvariant();
                if (guid.Length > MessageCodes.MaxGuidLength) {
                    // An over-long path is replaced by the hex SHA-256 of its lowercase form, so
                    // the ID is not just truncated by Bound, where paths sharing a long start
                    // would collide.
                    guid = "resource:" + HashUtil.ComputeTextHash(packageName.ToLowerInvariant());
                }
                string directoryName = new DirectoryInfo(Path.GetDirectoryName(file)).Name;
                // Without a package name the display uses the folder name, while the GUID uses
                // the path under plugins.
                string displayPackageName = string.IsNullOrEmpty(package.Name) ? directoryName : package.Name;
                string displayName = "[资源] " + displayPackageName + "/" + fileName;
                // Ignore rules match these built forms: the lowercase "resource:" GUID or the
                // labelled display name.
                if (ignoredGuids.Contains(guid)) continue;
                if (ignoredNames.Any(fragment => displayName.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0)) continue;

                // Version comes from the nearest manifest.json or is "resource", and MaxHashBytes
                // carries the configured size cap to BuildContentId.
                snapshots.Add(new PluginSnapshot {
                    Guid = Bound(guid, MessageCodes.MaxGuidLength),
                    Name = Bound(displayName, MessageCodes.MaxNameLength),
                    Version = Bound(package.Version, MessageCodes.MaxVersionLength),
                    Location = file,
                    ModuleVersionId = Guid.Empty,
                    AssemblyFullName = string.Empty,
                    IsResource = true,
                    MaxHashBytes = maxBytes
                });
                added++;
            }

            return added;
        }

        /// <summary>
        /// Walks up from the file's folder to the plugins root and returns the first manifest.json
        /// that reads without error, taking name and version_number or versionNumber by regex
        /// rather than by parsing JSON. A match on either field is not required to stop there. If
        /// nothing is found, Name is empty, Version is "resource" and Directory is null.
        /// </summary>
        internal static ResourcePackageInfo ReadNearbyPackageInfo(string pluginRoot, string file) {
            var info = new ResourcePackageInfo { Name = string.Empty, Version = "resource" };
            string root = Path.GetFullPath(pluginRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string directory = Path.GetDirectoryName(Path.GetFullPath(file));

            // The prefix test, which ignores case, keeps the walk inside the plugins root.
            while (!string.IsNullOrEmpty(directory) && directory.StartsWith(root, StringComparison.OrdinalIgnoreCase)) {
                string manifest = Path.Combine(directory, "manifest.json");
                if (File.Exists(manifest)) {
                    try {
                        string text = File.ReadAllText(manifest);
                        Match name = Regex.Match(text, "\"name\"\\s*:\\s*\"([^\"]+)\"", RegexOptions.IgnoreCase);
                        Match version = Regex.Match(text, "\"(?:version_number|versionNumber)\"\\s*:\\s*\"([^\"]+)\"", RegexOptions.IgnoreCase);
                        if (name.Success) info.Name = name.Groups[1].Value;
                        if (version.Success) info.Version = version.Groups[1].Value;
                        info.Directory = directory;
                        return info;
                    } catch {
                        // 资源校验不能因为某一个包说明文件损坏而中断整个房间。
                    }
                }
                if (string.Equals(directory.TrimEnd(Path.DirectorySeparatorChar), root, StringComparison.OrdinalIgnoreCase)) break;
                directory = Path.GetDirectoryName(directory);
            }
            return info;
        }

        /// <summary>
        /// Appending a separator makes the Uri treat root as a folder, so root "C:\p" and file
        /// "C:\p\A B\x.bundle" give "A B/x.bundle" once %20 is unescaped.
        /// </summary>
        internal static string MakeRelativePath(string root, string file) {
            string normalizedRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            var rootUri = new Uri(normalizedRoot);
            var fileUri = new Uri(Path.GetFullPath(file));
            return Uri.UnescapeDataString(rootUri.MakeRelativeUri(fileUri).ToString());
        }

        internal sealed class PluginSnapshot {
            internal string Guid;
            internal string Name;
            internal string Version;
            internal string Location;
            internal System.Guid ModuleVersionId;
            internal string AssemblyFullName;
            internal bool IsResource;
            internal long MaxHashBytes;
        }

        internal sealed class ResourcePackageInfo {
            internal string Name;
            internal string Version;
            internal string Directory;
        }

        internal sealed class CollectionResult {
            internal ModManifest Manifest;
            internal string Error;
        }
    }
}
