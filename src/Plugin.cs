/*
 * BepInEx entry point. It binds configuration, creates ModSyncRuntime, patches
 * MenuPageLobby.ButtonStart with a start-gate prefix and installs SyncUpgrades. It then forwards
 * Unity's Update, OnGUI and LateUpdate to the runtime. A coroutine also calls Tick every frame, so
 * while both paths run, Tick runs twice per frame. RunAtEndOfFrame lets other code defer an action
 * until the frame ends. OnDestroy removes the Harmony patches and shuts the runtime down.
 */
using System;
using System.Collections;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ModSyncChecker
{
    [BepInPlugin(PluginInfo.Guid, PluginInfo.Name, "1.2.23")]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        internal static Plugin Instance;
        private ModSyncRuntime _runtime;
        private Harmony _harmony;

        private void Awake()
        {
            // Instance and Log are set first so that code reached during initialization can log
            // and use RunAtEndOfFrame.
            Instance = this;
            Log = Logger;
            // Any exception stops the rest of setup but is logged, not rethrown. _runtime may then
            // exist without the patches or the coroutine.
            try
            {
                SyncConfig configuration = SyncConfig.Bind(Config);
                _runtime = new ModSyncRuntime();
                _runtime.Initialize(configuration);
                _harmony = new Harmony(PluginInfo.Guid);
                // The method is looked up by name through reflection. If it is absent, the plugin
                // still loads, but starting a game is not gated.
                var target = AccessTools.Method(typeof(MenuPageLobby), "ButtonStart");
                if (target == null)
                {
                    Log.LogError("Start gate target MenuPageLobby.ButtonStart was not found.");
                }
                else
                {
                    _harmony.Patch(
                        target,
                        prefix: new HarmonyMethod(typeof(StartGamePatch), "Prefix") { priority = Priority.First });
                    Log.LogInfo("Start gate patch target installed: MenuPageLobby.ButtonStart.");
                }
                StartCoroutine(RuntimeCoroutine());
                Log.LogInfo("Runtime coroutine scheduled; it will start after the BepInEx chainloader frame.");
                SyncUpgrades.Install(_harmony, configuration, _runtime);
                Log.LogInfo("ModSyncChecker loaded. Host-based integrity checks are ready.");
            }
            catch (Exception exception)
            {
                Log.LogError("ModSyncChecker failed to initialize: " + exception);
            }
        }

        private void Update()
        {
            if (_runtime != null)
                _runtime.Tick();
        }

        private void OnGUI()
        {
            if (_runtime != null)
                _runtime.DrawGui();
        }

        private void LateUpdate()
        {
            if (_runtime != null)
            {
                _runtime.RefreshPlayerListUi();
                _runtime.HandlePlayerListInput();
            }
        }

        /// <summary>
        /// Returns false when there is no plugin instance or no action, telling the caller the
        /// action will not run.
        /// </summary>
        internal static bool RunAtEndOfFrame(Action action)
        {
            if (Instance == null || action == null)
                return false;
            Instance.StartCoroutine(Instance.InvokeAtEndOfFrame(action));
            return true;
        }

        private void OnEnable()
        {
            if (Log != null)
                Log.LogInfo("Plugin Unity behaviour enabled.");
        }

        private void Start()
        {
            if (Log != null)
                Log.LogInfo("Plugin Unity Start callback received.");
        }

        private void OnDisable()
        {
            if (Log != null)
                Log.LogWarning("Plugin Unity behaviour disabled; event-driven fallbacks remain installed.");
        }

        private void OnDestroy()
        {
            if (Log != null)
                Log.LogWarning("Plugin Unity behaviour destroyed.");
            if (_harmony != null)
            {
                try
                {
                    _harmony.UnpatchSelf();
                }
                catch (Exception exception)
                {
                    Log.LogWarning("Failed to unpatch: " + exception.Message);
                }
            }
            if (_runtime != null)
                _runtime.Shutdown();
            _runtime = null;
            // Clears Instance only if it still points to this object, so a newer plugin instance
            // is left in place.
            if (Instance == this)
                Instance = null;
        }

        private IEnumerator RuntimeCoroutine()
        {
            // The first yield delays the loop by one frame before the runtime is ticked.
            yield return null;
            Log.LogInfo("Runtime coroutine entered successfully.");
            while (true)
            {
                if (_runtime != null)
                    _runtime.Tick();
                yield return null;
            }
        }

        private IEnumerator InvokeAtEndOfFrame(Action action)
        {
            yield return new WaitForEndOfFrame();
            if (action != null)
                action();
        }
    }
}
