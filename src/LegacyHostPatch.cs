/*
 * Turns off the Update method of a loaded type named SelfResurrection.Plugin by adding a Harmony
 * prefix that always returns false, so that Update body never runs. Plugin.DetectLegacyHost calls
 * TryInstall only when that type exists and DisableLegacyHost is on. A missing method or any
 * exception is just logged, and nothing is patched.
 */
using System.Reflection;
using HarmonyLib;

namespace SelfResurrectionFix;

/// <summary>
/// 接管原版 Self Resurrection：检测到它时停用其 Update，功能由本模组提供。
/// </summary>
internal static class LegacyHostPatch
{
    internal static void TryInstall(Harmony harmony)
    {
        try
        {
            System.Type legacyPlugin = AccessTools.TypeByName("SelfResurrection.Plugin");
            if (legacyPlugin == null)
            {
                return;
            }

            MethodInfo update = AccessTools.Method(legacyPlugin, "Update", System.Type.EmptyTypes);
            if (update == null)
            {
                Plugin.Log?.LogWarning("[compat] 未找到 SelfResurrection.Plugin.Update，无法接管原版。");
                return;
            }

            MethodInfo prefix = AccessTools.Method(typeof(LegacyHostPatch), nameof(UpdatePrefix));
            if (prefix == null)
            {
                Plugin.Log?.LogWarning("[compat] 取不到 UpdatePrefix，无法接管原版。");
                return;
            }

            harmony.Patch(update, prefix: new HarmonyMethod(prefix));
            Plugin.Log?.LogInfo("[compat] 已强制接管原版 Self Resurrection（其 Update 已停用，功能由本模组提供）");
        }
        catch (System.Exception ex)
        {
            Plugin.Log?.LogWarning("[compat] 接管原版失败: " + ex.Message);
        }
    }

    /// <summary>
    /// A Harmony prefix that returns false skips the patched method.
    /// </summary>
    private static bool UpdatePrefix() => false;
}
