/*
 * Skips the item drop during a revive, for the local player only. ReviveLogic arms a static
 * one-shot flag just before its revive RPC and disarms it in a finally block. The prefix on
 * CharacterItems.DropAllItems(bool) lets every call through unless the flag is armed and the
 * instance belongs to Character.localCharacter. In that case it consumes the flag and returns
 * false, so the original method does not run.
 */
using System.Reflection;
using HarmonyLib;

namespace SelfResurrectionFix;

/// <summary>
/// 抑制复活导致的物品掉落，实现背包保留（KeepPack）。
///
/// 复活前打开一次性开关，DropAllItems(bool) 的 Prefix 在开关打开时跳过这次掉落。
/// 作用域严格限定在本地玩家自己的 CharacterItems 实例上——绝不影响其他玩家的物品掉落。
/// </summary>
internal static class ReviveDropSuppressor
{
    /// <summary>
    /// One static flag shared by every caller; while it is true, at most one drop is skipped for
    /// each Arm.
    /// </summary>
    private static bool _armed;

    internal static bool IsArmed => _armed;

    internal static void Arm() => _armed = true;

    internal static void Disarm() => _armed = false;

    /// <summary>
    /// 消费一次性开关：返回 true 表示"当前这次 DropAllItems 调用应当被跳过"。
    /// 用后立即关闭，防止同一时刻的其他逻辑也中招。
    /// </summary>
    internal static bool Consume()
    {
        if (!_armed)
        {
            return false;
        }
        _armed = false;
        return true;
    }
}

/// <summary>
/// 挂在 CharacterItems.DropAllItems(bool) 的 Prefix 上：
/// 复活期间、且调用目标确实是本地角色时，返回 false 跳过掉落。
/// </summary>
[HarmonyPatch]
internal static class DropAllItemsPatch
{
    private static readonly MethodBase Target = Resolve();

    private static MethodBase Resolve()
    {
        try
        {
            System.Type type = AccessTools.TypeByName("CharacterItems");
            if (type == null)
            {
                // CharacterItems 不存在时 Prepare 会返回 false，补丁不生效，不崩溃
                return null;
            }

            MethodInfo method = AccessTools.Method(type, "DropAllItems", new System.Type[] { typeof(bool) });
            if (method == null)
            {
                Plugin.Log?.LogWarning("CharacterItems.DropAllItems(bool) 未找到，掉落抑制不可用。");
            }
            return method;
        }
        catch (System.Exception ex)
        {
            Plugin.Log?.LogError("解析 DropAllItems 失败: " + ex);
            return null;
        }
    }

    private static bool Prepare() => Target != null;

    private static MethodBase TargetMethod() => Target;

    private static bool Prefix(CharacterItems __instance)
    {
        if (!ReviveDropSuppressor.IsArmed)
        {
            return true;  // 非复活期：原版行为不变
        }

        Character itemsOwner;
        try
        {
            // Reads the owner through Harmony's Traverse from a field named character; if the read
            // throws, the drop goes ahead as normal.
            itemsOwner = Traverse.Create(__instance).Field("character").GetValue<Character>();
        }
        catch (System.Exception ex)
        {
            Plugin.Log?.LogDebug("read CharacterItems.character failed: " + ex.Message);
            return true;
        }

        Character local = Character.localCharacter;
        if (local == null || itemsOwner == null || itemsOwner != local)
        {
            return true;  // 不是本地玩家的物品组件：放行
        }

        // Consume clears the flag, so a second DropAllItems on the local character during the same
        // revive is not skipped.
        if (!ReviveDropSuppressor.Consume())
        {
            return true;  // 没人请求本次抑制：放行
        }

        if (Plugin.LogRevive.Value)
        {
            Plugin.Log?.LogInfo("[revive] 已跳过复活时的物品掉落（KeepPack=true）");
        }

        return false;  // 跳过原方法
    }
}
