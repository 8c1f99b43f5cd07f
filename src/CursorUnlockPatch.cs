/*
 * Frees the mouse cursor while the revive menu is shown. It runs after CursorHandler.Update and
 * overwrites the lock state that method has just set. The target is looked up by name once, when
 * the class is first used; if that fails, Prepare returns false and Harmony skips the patch.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SelfResurrectionFix;

/// <summary>
/// 复活菜单打开时把鼠标光标放出来，让菜单按钮可以点击。
///
/// 挂在 CursorHandler.Update 的 postfix 上，在其写完光标状态之后再覆盖；
/// 找不到目标时补丁不生效，菜单仍可用键盘操作。
/// </summary>
[HarmonyPatch]
internal static class CursorUnlockPatch
{
    private static readonly MethodBase Target = Resolve();

    private static MethodBase Resolve()
    {
        try
        {
            System.Type cursorHandler = AccessTools.TypeByName("CursorHandler");
            if (cursorHandler == null)
            {
                return null;
            }

            MethodInfo update = AccessTools.Method(cursorHandler, "Update");
            if (update == null)
            {
                Plugin.Log?.LogWarning("[cursor] CursorHandler.Update 未找到，鼠标解锁不可用。");
            }

            return update;
        }
        catch (System.Exception ex)
        {
            Plugin.Log?.LogError("[cursor] 解析 CursorHandler 失败: " + ex);
            return null;
        }
    }

    private static bool Prepare() => Target != null;

    private static MethodBase TargetMethod() => Target;

    /// <summary>
    /// Returns at once while the menu is hidden, so the game's own cursor handling stays in effect.
    /// </summary>
    private static void Postfix()
    {
        if (!Plugin.MenuVisible)
        {
            return;
        }

        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }
}
