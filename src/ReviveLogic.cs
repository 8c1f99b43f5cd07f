/*
 * Carries out a revive next to the chosen teammate. ReviveTo checks again the local player's
 * state, the cooldown since Plugin.LastRevive and the teammate through CanReviveTo. It then works
 * out a landing point with AnchorSolver and sends RPCA_ReviveAtPosition to all clients through the
 * local PhotonView. Each refusal sets a hint and returns before the RPC, and LastRevive moves
 * forward only when the RPC call did not throw.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace SelfResurrectionFix;

internal static class ReviveLogic
{
    internal static void ReviveTo(Character ally)
    {
        Character local = Character.localCharacter;
        if (local == null || local.data == null)
        {
            Plugin.Hint("本地角色不可用", isError: true);
            return;
        }

        if (!Plugin.CanUseMenu(local))
        {
            Plugin.Hint("当前状态无法复活", isError: true);
            return;
        }

        // A negative Cooldown counts as 0. For example, with Cooldown 1.5, the last revive at time
        // 10.0 and now 10.6, elapsed is 0.6 and the hint shows 0.9s remaining.
        float cooldown = Mathf.Max(0f, Plugin.Cooldown.Value);
        float elapsed = Time.time - Plugin.LastRevive;
        if (elapsed < cooldown)
        {
            Plugin.Hint($"冷却中，还需 {cooldown - elapsed:F1}s", isError: true);
            return;
        }

        if (!CanReviveTo(ally, out string validationReason))
        {
            Plugin.Hint(validationReason, isError: true);
            return;
        }

        Vector3 pos;
        // The anchor path keeps the revived player clear of the teammate's body. The fallback puts
        // them ReviveOffsetUp metres above ally.VirtualCenter, with a negative value treated as 0.
        if (AnchorSolver.TryGetAnchorPosition(ally, out Vector3 anchorPosition))
        {
            pos = AnchorSolver.ResolveArrivalPoint(local, ally, anchorPosition);
        }
        else
        {
            // 锚点读不到：退回"队友中心上方"的做法，可能与队友重叠。
            try
            {
                pos = ally.VirtualCenter;
            }
            catch (System.Exception ex)
            {
                Plugin.Hint("无法获取队友位置", isError: true);
                Plugin.Log?.LogDebug("[revive] ally.VirtualCenter failed: " + ex.Message);
                return;
            }
            pos += Vector3.up * Mathf.Max(0f, Plugin.ReviveOffsetUp.Value);
        }

        if (!IsFinite(pos))
        {
            Plugin.Hint("队友位置异常，请重新选择", isError: true);
            Plugin.Log?.LogWarning($"队友 {ally.characterName} 位置异常: {pos}，拒绝复活");
            return;
        }

        PhotonView pv = local.photonView;
        if (pv == null)
        {
            Plugin.Hint("无法获取 PhotonView", isError: true);
            return;
        }

        bool applyStatus = Plugin.ApplyPostReviveStatus.Value;
        bool keepPack = Plugin.KeepPack.Value;

        if (Plugin.LogRevive.Value)
        {
            Plugin.Log?.LogInfo(
                $"[revive] → '{ally.characterName}' pos=({pos.x:F2}, {pos.y:F2}, {pos.z:F2}) " +
                $"applyStatus={applyStatus} keepPack={keepPack} " +
                $"deadBefore={local.data.dead} downedBefore={local.data.passedOut || local.data.fullyPassedOut}");
        }

        // The flag is armed only around the pv.RPC call and disarmed in finally. The skip
        // therefore covers only a DropAllItems that runs on this client during that call, and an
        // RPC that throws cannot leave the flag armed.
        if (keepPack)
        {
            ReviveDropSuppressor.Arm();
        }

        try
        {
            // 参数：落点、是否施加复活惩罚、-1
            pv.RPC("RPCA_ReviveAtPosition", RpcTarget.All, pos, applyStatus, -1);
        }
        finally
        {
            if (keepPack)
            {
                ReviveDropSuppressor.Disarm();
            }
        }

        Plugin.LastRevive = Time.time;
        Plugin.MenuVisible = false;
        Plugin.Hint($"已复活并落到 [{ally.characterName}] 身边");

        if (Plugin.LogRevive.Value)
        {
            Plugin.Log?.LogInfo(
                $"[revive] after RPC: dead={local.data.dead} fullyPassedOut={local.data.fullyPassedOut}");
        }
    }

    /// <summary>
    /// Each failure sets reason to the text that becomes the hint. A throw while reading IsGhost is
    /// ignored and the checks go on, but a throw while reading activeInHierarchy refuses the
    /// target.
    /// </summary>
    private static bool CanReviveTo(Character ally, out string reason)
    {
        reason = string.Empty;

        if (ally == null)
        {
            reason = "目标已不存在";
            return false;
        }

        if (ally.data == null)
        {
            reason = "目标数据尚未加载";
            return false;
        }

        Character local = Character.localCharacter;
        if (local != null && ally == local)
        {
            reason = "不能选择自己";
            return false;
        }

        if (!ally.IsPlayerControlled)
        {
            reason = "目标不是玩家角色";
            return false;
        }

        if (ally.photonView == null)
        {
            reason = "目标没有 PhotonView";
            return false;
        }

        if (ally.data.dead)
        {
            reason = "该队友已死亡（" + ally.characterName + "）";
            return false;
        }

        try
        {
            if (ally.IsGhost)
            {
                reason = "该队友已是幽灵（" + ally.characterName + "）";
                return false;
            }
        }
        catch
        {
            // 读取失败时忽略，继续后续检查
        }

        try
        {
            if (!ally.gameObject.activeInHierarchy)
            {
                reason = "目标实例已失效，请重新打开菜单";
                return false;
            }
        }
        catch (System.Exception ex)
        {
            Plugin.Log?.LogDebug("[revive] activeInHierarchy 读取失败: " + ex.Message);
            reason = "目标实例异常";
            return false;
        }

        return true;
    }

    private static bool IsFinite(Vector3 v)
    {
        return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z)
               && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
    }
}
