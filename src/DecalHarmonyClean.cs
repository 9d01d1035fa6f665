using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Decal.Adapter;
using Decal.Adapter.Wrappers;
using Harmony;

namespace MosswartMassacre
{
    /// <summary>
    /// Clean Decal wrapper hooks using Harmony patches
    /// </summary>
    public static class DecalHarmonyClean
    {
        // Harmony instances for Decal patches only
        private static HarmonyInstance harmonyDecal;

        // Harmony namespace
        private static readonly string harmonyNamespace = "com.mosswartmassacre.decal";
        private static bool patchesApplied = false;
        
        // Statistics tracking
        internal static int messagesIntercepted = 0;
        
        // Debug logging system for internal debugging only
        private static readonly Queue<string> debugLog = new Queue<string>();
        private const int MAX_DEBUG_ENTRIES = 50;

        /// <summary>
        /// Initialize clean Decal hooks with validated patches for HooksWrapper object
        /// </summary>
        public static bool Initialize()
        {
            try
            {
                if (harmonyDecal == null)
                {
                    // The instance is created once and reused, so calling Initialize again adds
                    // patches to the same id rather than creating a second Harmony owner.
                    harmonyDecal = HarmonyInstance.Create(harmonyNamespace + ".patches");
                }

                ApplyDecalPatches();

                // Reports true only if at least one prefix was actually attached; a run where
                // every lookup or patch failed still returns false, even though no exception
                // reached this method.
                return patchesApplied;
            }
            catch (Exception ex)
            {
                PluginCore.WriteToChat("[DECAL] Critical initialization error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Apply Decal wrapper patches
        /// </summary>
        private static void ApplyDecalPatches()
        {
            try
            {
                // Patch the Hooks wrapper object (plugin.Original.Hooks)
                PatchHooksWrapper();
                
                // Runs after the HooksWrapper patches so that the type comparison in
                // PatchHostActions can skip a second patch of the same methods.
                PatchHostActions();
            }
            catch (Exception ex)
            {
                AddDebugLog($"ApplyDecalPatches failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Patch the HooksWrapper object (plugin.Original.Hooks)
        /// </summary>
        private static void PatchHooksWrapper()
        {
            try
            {
                // Get HooksWrapper type and find AddChatText methods
                Type hooksWrapperType = typeof(HooksWrapper);
                var addChatTextMethods = hooksWrapperType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .Where(m => m.Name == "AddChatText" || m.Name == "AddChatTextRaw")
                    .ToArray();

                foreach (var method in addChatTextMethods)
                {
                    var paramInfo = method.GetParameters();
                    string prefixMethodName;
                    
                    // The prefix is chosen by parameter count alone. Harmony binds prefix
                    // arguments by name, so each prefix's parameter names must match those of the
                    // overload it is attached to.
                    if (paramInfo.Length == 2)
                    {
                        prefixMethodName = "AddChatTextPrefixHooks";
                    }
                    else if (paramInfo.Length == 3)
                    {
                        prefixMethodName = "AddChatTextPrefixHooks3";
                    }
                    else
                    {
                        // Any overload that is neither 2- nor 3-parameter falls through to the
                        // one-string prefix.
                        prefixMethodName = "AddChatTextPrefixHooksGeneric";
                    }
                    
                    try
                    {
                        ApplySinglePatch(method, prefixMethodName);
                    }
                    catch (Exception ex)
                    {
                        AddDebugLog($"PatchHooksWrapper single patch failed ({prefixMethodName}): {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                AddDebugLog($"PatchHooksWrapper failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Patch Host.Actions object methods
        /// </summary>
        private static void PatchHostActions()
        {
            try
            {
                if (PluginCore.MyHost?.Actions == null) return;

                // The runtime type is used rather than a declared type, because the object behind
                // Host.Actions may be a subclass or a different wrapper.
                Type hostActionsType = PluginCore.MyHost.Actions.GetType();
                
                // Check if Host.Actions is the same type as HooksWrapper to avoid duplicate patching
                if (hostActionsType == typeof(HooksWrapper))
                {
                    // Host.Actions is the same as HooksWrapper, skipping duplicate patch
                    // Try to patch the underlying core actions instead
                    PatchPluginHost();
                    // Returns early so the same methods are not given a second prefix, which would
                    // count and forward each message twice.
                    return;
                }
                
                var addChatTextMethods = hostActionsType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .Where(m => m.Name == "AddChatText" || m.Name == "AddChatTextRaw")
                    .ToArray();

                foreach (var method in addChatTextMethods)
                {
                    var paramInfo = method.GetParameters();
                    string prefixMethodName;
                    
                    // Host.Actions overloads are offset by one from HooksWrapper, so its
                    // 3-parameter form maps to the plain Host prefix.
                    if (paramInfo.Length == 3)
                    {
                        prefixMethodName = "AddChatTextPrefixHost";
                    }
                    else if (paramInfo.Length == 4)
                    {
                        prefixMethodName = "AddChatTextPrefixHost4";
                    }
                    else
                    {
                        prefixMethodName = "AddChatTextPrefixHostGeneric";
                    }
                    
                    try
                    {
                        ApplySinglePatch(method, prefixMethodName);
                    }
                    catch (Exception ex)
                    {
                        AddDebugLog($"PatchHostActions single patch failed ({prefixMethodName}): {ex.Message}");
                    }
                }

                // Also patch plugin.Host object (CoreActions)
                PatchPluginHost();
            }
            catch (Exception ex)
            {
                AddDebugLog($"PatchHostActions failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Patch plugin.Host object (CoreActions) for comprehensive coverage
        /// </summary>
        private static void PatchPluginHost()
        {
            try
            {
                var coreActions = CoreManager.Current?.Actions;
                if (coreActions == null) return;
                
                // Avoid duplicate patching if CoreActions is the same as Host.Actions
                if (coreActions == PluginCore.MyHost?.Actions)
                {
                    // CoreActions is the same as Host.Actions, skipping duplicate patch
                    return;
                }

                Type coreActionsType = coreActions.GetType();
                var addChatTextMethods = coreActionsType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .Where(m => m.Name == "AddChatText" || m.Name == "AddChatTextRaw" || m.Name == "AddStatusText")
                    .ToArray();
                
                foreach (var method in addChatTextMethods)
                {
                    var paramInfo = method.GetParameters();
                    
                    try
                    {
                        // The prefix name is built from the parameter count, so only counts 2 and
                        // 3 find a match (Core2, Core3). For any other count, including
                        // AddStatusText overloads, GetMethod returns null and the method is left
                        // unpatched without a log entry.
                        string prefixMethodName = $"AddChatTextPrefixCore{paramInfo.Length}";
                        ApplySinglePatch(method, prefixMethodName);
                    }
                    catch (Exception ex)
                    {
                        AddDebugLog($"PatchPluginHost single patch failed: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                AddDebugLog($"PatchPluginHost failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Apply a single Harmony patch
        /// </summary>
        private static void ApplySinglePatch(MethodInfo targetMethod, string prefixMethodName)
        {
            try
            {
                var prefixMethod = typeof(DecalPatchMethods).GetMethod(prefixMethodName, 
                    BindingFlags.Public | BindingFlags.Static);

                // A missing prefix method is skipped silently, and patchesApplied stays unchanged
                // for that target.
                if (prefixMethod != null)
                {
                    harmonyDecal.Patch(targetMethod, new HarmonyMethod(prefixMethod), null, null);
                    // Set after the first success and never cleared on later failures, so it means
                    // "at least one patch", not "all patches".
                    patchesApplied = true;
                }
            }
            catch (Exception ex)
            {
                AddDebugLog($"ApplySinglePatch failed ({prefixMethodName}): {ex.Message}");
            }
        }

        /// <summary>
        /// List available AddChatText methods for debugging
        /// </summary>
        private static void ListAvailableMethods(Type type)
        {
            var methods = type.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => m.Name == "AddChatText")
                .ToArray();
            
            foreach (var method in methods)
            {
                var parameters = method.GetParameters();
                string paramList = string.Join(", ", parameters.Select(p => p.ParameterType.Name));
            }
        }

        /// <summary>
        /// Clean up Decal hooks and patches
        /// </summary>
        public static void Cleanup()
        {
            try
            {
                // UnpatchAll is given the same id used to create the instance, so it removes only
                // this plugin's Decal prefixes. If no patch ever succeeded, there is nothing to
                // remove.
                if (harmonyDecal != null && patchesApplied)
                {
                    harmonyDecal.UnpatchAll(harmonyNamespace + ".patches");
                }
                
                patchesApplied = false;
                // Decal hooks cleaned up
            }
            catch (Exception ex)
            {
                AddDebugLog($"Cleanup failed: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Get hook status
        /// </summary>
        public static bool IsActive()
        {
            return patchesApplied && harmonyDecal != null;
        }

        public static int GetMessagesIntercepted()
        {
            return messagesIntercepted;
        }

        
        /// <summary>
        /// Add entry to debug log
        /// </summary>
        public static void AddDebugLog(string message)
        {
            lock (debugLog)
            {
                // Timestamps use local time to the millisecond so entries written in the same
                // second can still be ordered.
                debugLog.Enqueue($"{DateTime.Now:HH:mm:ss.fff} {message}");
                
                // Keep only recent entries
                while (debugLog.Count > MAX_DEBUG_ENTRIES)
                {
                    debugLog.Dequeue();
                }
            }
        }
        
        /// <summary>
        /// Get last N debug log entries
        /// </summary>
        public static string[] GetDebugLog()
        {
            // Returns a copy taken under the lock so callers can enumerate it while other threads
            // keep logging.
            lock (debugLog)
            {
                return debugLog.ToArray();
            }
        }
    }

    /// <summary>
    /// Static patch methods for Harmony to avoid direct method references
    /// </summary>
    public static class DecalPatchMethods
    {
        /// <summary>
        /// Prefix method for HooksWrapper.AddChatText(string, int) - 2 parameters
        /// </summary>
        public static bool AddChatTextPrefixHooks(string text, int color)
        {
            try
            {
                // Counted before the empty-text check, so the total includes empty and skipped
                // messages. The ++ is not atomic, so concurrent callers can lose increments.
                DecalHarmonyClean.messagesIntercepted++;

                // Silent operation when aggressive streaming is disabled
                bool isAggressiveMode = PluginCore.AggressiveChatStreamingEnabled;

                if (!string.IsNullOrEmpty(text))
                {
                    ProcessInterceptedMessage(text, color, "HooksWrapper-2param");
                }
                
                // Returning false from a Harmony prefix would suppress the original chat output,
                // so every path returns true to keep the game's display unchanged.
                return true; // Always continue to original method
            }
            catch
            {
                return true; // Always continue on error
            }
        }

        /// <summary>
        /// Prefix method for HooksWrapper.AddChatText(string, int, int) - 3 parameters
        /// </summary>
        public static bool AddChatTextPrefixHooks3(string text, int color, int target)
        {
            try
            {
                DecalHarmonyClean.messagesIntercepted++;
                if (!string.IsNullOrEmpty(text))
                {
                    ProcessInterceptedMessage(text, color, $"HooksWrapper-3param(target={target})");
                }
                return true; // Always continue to original method
            }
            catch
            {
                return true; // Always continue on error
            }
        }

        /// <summary>
        /// Prefix method for HooksWrapper.AddChatText(string) - generic signature
        /// </summary>
        public static bool AddChatTextPrefixHooksGeneric(string text)
        {
            try
            {
                DecalHarmonyClean.messagesIntercepted++;
                if (!string.IsNullOrEmpty(text))
                {
                    ProcessInterceptedMessage(text, 0, "HooksWrapper-generic");
                }
                return true; // Always continue to original method
            }
            catch
            {
                return true; // Always continue on error
            }
        }

        /// <summary>
        /// Process intercepted messages and route to WebSocket
        /// </summary>
        private static void ProcessInterceptedMessage(string text, int color, string source)
        {
            try
            {
                // Identify source plugin
                string sourcePlugin = IdentifySourcePlugin(text);
                string timestamp = DateTime.Now.ToString("HH:mm:ss");
                
                // Always send all messages to server - no local display/logging
                
                // Send all messages to server if aggressive streaming enabled and connected
                if (PluginCore.AggressiveChatStreamingEnabled && PluginCore.WebSocketEnabled)
                {
                    // Sending runs on the thread pool without being awaited, so a slow connection
                    // never blocks the game's chat call. A failure inside the send is not caught
                    // by this try block.
                    _ = System.Threading.Tasks.Task.Run(() => WebSocket.SendChatTextAsync(color, text));
                }
            }
            catch (Exception ex)
            {
                DecalHarmonyClean.AddDebugLog($"ProcessInterceptedMessage failed: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Identify which plugin sent the message
        /// </summary>
        private static string IdentifySourcePlugin(string text)
        {
            // VirindiTank plugins
            if (text.StartsWith("[VTank]")) return "VTank";
            // The Contains test matches the name anywhere in the text, so it catches messages
            // without the bracket tag.
            if (text.StartsWith("[UB]") || text.Contains("UtilityBelt")) return "UtilityBelt"; 
            if (text.StartsWith("[VGI]")) return "VGI";
            if (text.StartsWith("[VI]")) return "VirindiIntegrator";
            
            // Other plugins
            if (text.StartsWith("[GoArrow]")) return "GoArrow";
            if (text.StartsWith("[Meta]")) return "Meta"; 
            if (text.StartsWith("[VTClassic]")) return "VTClassic";
            
            // Context-based detection
            if (text.Contains("Macro started") || text.Contains("Macro stopped")) return "VTank";
            if (text.Contains("Quest data updated")) return "UtilityBelt";
            if (text.Contains("Database read complete")) return "VGI";
            if (text.Contains("Disconnected, retry")) return "VI";
            
            return "Unknown";
        }

        /// <summary>
        /// Prefix method for Host.Actions.AddChatText(string, int, int) - 3 parameters
        /// </summary>
        public static bool AddChatTextPrefixHost(string text, int color, int target)
        {
            try
            {
                DecalHarmonyClean.messagesIntercepted++;
                bool isAggressiveMode = PluginCore.AggressiveChatStreamingEnabled;


                // Text carrying this plugin's own tag is dropped so its messages are not streamed
                // back to the server as intercepted chat. The HooksWrapper prefixes do not apply
                // this filter.
                if (!string.IsNullOrEmpty(text) && !text.Contains("[Mosswart Massacre]"))
                {
                    ProcessInterceptedMessage(text, color, $"Host.Actions-3param(target={target})");
                }
                return true; // Always continue to original method
            }
            catch
            {
                return true; // Always continue on error
            }
        }

        /// <summary>
        /// Prefix method for Host.Actions.AddChatText(string, int, int, int) - 4 parameters
        /// </summary>
        public static bool AddChatTextPrefixHost4(string text, int color, int target, int window)
        {
            try
            {
                DecalHarmonyClean.messagesIntercepted++;
                if (!string.IsNullOrEmpty(text) && !text.Contains("[Mosswart Massacre]"))
                {
                    ProcessInterceptedMessage(text, color, $"Host.Actions-4param(target={target},window={window})");
                }
                return true; // Always continue to original method
            }
            catch
            {
                return true; // Always continue on error
            }
        }

        /// <summary>
        /// Prefix method for Host.Actions.AddChatText(string) - generic signature
        /// </summary>
        public static bool AddChatTextPrefixHostGeneric(string text)
        {
            try
            {
                DecalHarmonyClean.messagesIntercepted++;
                if (!string.IsNullOrEmpty(text) && !text.Contains("[Mosswart Massacre]"))
                {
                    ProcessInterceptedMessage(text, 0, "Host.Actions-generic");
                }
                return true; // Always continue to original method
            }
            catch
            {
                return true; // Always continue on error
            }
        }

        /// <summary>
        /// Prefix method for CoreActions.AddChatText(string, int) - 2 parameters
        /// </summary>
        public static bool AddChatTextPrefixCore2(string text, int color)
        {
            try
            {
                DecalHarmonyClean.messagesIntercepted++;
                bool isAggressiveMode = PluginCore.AggressiveChatStreamingEnabled;

                if (!string.IsNullOrEmpty(text) && !text.Contains("[Mosswart Massacre]"))
                {
                    ProcessInterceptedMessage(text, color, "CoreActions-2param");
                }
                return true; // Always continue to original method
            }
            catch
            {
                return true; // Always continue on error
            }
        }

        /// <summary>
        /// Prefix method for CoreActions.AddChatText(string, int, int) - 3 parameters
        /// </summary>
        public static bool AddChatTextPrefixCore3(string text, int color, int target)
        {
            try
            {
                DecalHarmonyClean.messagesIntercepted++;
                bool isAggressiveMode = PluginCore.AggressiveChatStreamingEnabled;

                if (!string.IsNullOrEmpty(text) && !text.Contains("[Mosswart Massacre]"))
                {
                    ProcessInterceptedMessage(text, color, $"CoreActions-3param(target={target})");
                }
                return true; // Always continue to original method
            }
            catch
            {
                return true; // Always continue on error
            }
        }
    }
}
