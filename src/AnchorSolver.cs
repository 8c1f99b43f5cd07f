/*
 * Finds where a revived player should appear next to a chosen teammate. TryGetAnchorPosition
 * checks the teammate's refs, ragdoll and Torso part before it calls GetSpectatePosition, so a
 * teammate that is not ready returns false with a reason instead of throwing. ResolveArrivalPoint
 * then rotates a preferred horizontal direction in 45-degree steps around that anchor, and tests
 * each point with IsClear and, on its first pass, with HasGroundBelow. Every physics query uses
 * the terrain map mask and ignores triggers.
 */
using UnityEngine;

namespace SelfResurrectionFix;

/// <summary>
/// 复活落点计算。
///
/// 在复活 RPC 之前先检查队友的 ragdoll 是否就绪，避免 GetSpectatePosition 抛出
/// NullReferenceException；落点选在队友周围无遮挡的位置。
/// </summary>
internal static class AnchorSolver
{
    /// <summary>离队友中心的水平距离（米）。</summary>
    private const float ArrivalOffset = 2.5f;

    /// <summary>候选点周围用于避障检查的球半径（米）。</summary>
    private const float ClearanceRadius = 0.35f;

    /// <summary>备用方位：每 45 度一格，共 8 格。</summary>
    private const float AngleStep = 45f;

    /// <summary>
    /// How far down, in metres, HasGroundBelow casts from a candidate; ground any lower counts as
    /// no ground.
    /// </summary>
    private const float GroundProbeDepth = 4f;

    /// <summary>
    /// 安全取得队友的复活锚点。
    /// </summary>
    internal static bool TryGetAnchorPosition(Character anchor, out Vector3 position)
        => TryGetAnchorPosition(anchor, out position, out _);

    /// <summary>
    /// Each check that fails sets why to a short reason and returns false. Position stays
    /// Vector3.zero on every failure except the dead-position check, where it holds the rejected
    /// coordinate.
    /// </summary>
    internal static bool TryGetAnchorPosition(Character anchor, out Vector3 position, out string why)
    {
        position = Vector3.zero;
        why = string.Empty;

        if (anchor == null)
        {
            why = "anchor 为空";
            return false;
        }

        if (anchor.refs == null)
        {
            why = "refs 为空";
            return false;
        }

        CharacterRagdoll ragdoll = anchor.refs.ragdoll;
        if (ragdoll == null)
        {
            why = "ragdoll 为空";
            return false;
        }

        if (ragdoll.partDict == null)
        {
            why = "partDict 为空";
            return false;
        }

        if (!ragdoll.partDict.ContainsKey(BodypartType.Torso))
        {
            why = $"骨骼字典缺少 Torso（共 {ragdoll.partDict.Count} 项）";
            return false;
        }

        try
        {
            position = anchor.GetSpectatePosition();
        }
        catch (System.Exception ex)
        {
            why = "GetSpectatePosition 异常: " + ex.Message;
            return false;
        }

        // 死亡 ragdoll 的 torso 可能短暂停在原点附近或抛飞到很远；
        // 这种坐标会让复活落点瞬间传过去。统一退回安全锚点。
        if (anchor.data != null && anchor.data.dead)
        {
            // A squared length under 1 means within 1 metre of the world origin; for example,
            // (0.3, 0.5, 0.2) gives 0.38 and is rejected. Only dead teammates get this test.
            if (position.sqrMagnitude < 1f || position.y > 3000f)
            {
                why = $"死亡且位置异常 ({position.x:F1}, {position.y:F1}, {position.z:F1})";
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// 计算复活者该落到哪里：优先下方有地面的一圈，其次任意无遮挡的一圈。
    /// </summary>
    internal static Vector3 ResolveArrivalPoint(Character mover, Character anchor, Vector3 anchorPosition)
    {
        float radius = Mathf.Clamp(ArrivalOffset, 0.5f, 6f);
        Vector3 baseDirection = PreferredDirection(mover, anchor, anchorPosition);

        // Pass 0 needs ground within GroundProbeDepth below the point. Pass 1 tries the same eight
        // directions again and accepts any clear point, so a spot with no ground is used only when
        // no grounded spot is clear.
        for (int pass = 0; pass < 2; pass++)
        {
            bool wantGround = pass == 0;
            for (int step = 0; step < 8; step++)
            {
                // Step 0 is the preferred direction itself. Step 2 turns it 90 degrees about the
                // vertical axis, so with base (0,0,1) and radius 2.5 the candidate is anchor +
                // (2.5, 0, 0).
                Vector3 direction = Quaternion.AngleAxis(AngleStep * step, Vector3.up) * baseDirection;
                Vector3 candidate = anchorPosition + direction * radius;

                if (!IsClear(anchorPosition, candidate))
                {
                    continue;
                }

                if (wantGround && !HasGroundBelow(candidate))
                {
                    continue;
                }

                return candidate;
            }
        }

        // 兜底：紧贴锚点上方一点，宁可看起来贴着队友也不会卡进地形。
        return anchorPosition + Vector3.up * 0.25f;
    }

    /// <summary>
    /// Aims the first candidate toward where the mover is now. If that flat vector is shorter than
    /// 0.01 (squared 1e-4), it uses the teammate's flattened look direction instead, and after that
    /// world forward.
    /// </summary>
    private static Vector3 PreferredDirection(Character mover, Character anchor, Vector3 anchorPosition)
    {
        Vector3 toMover = mover.GetSpectatePosition() - anchorPosition;
        toMover.y = 0f;
        if (toMover.sqrMagnitude > 1e-4f)
        {
            return toMover.normalized;
        }

        if (anchor.data != null)
        {
            Vector3 look = anchor.data.lookDirection;
            look.y = 0f;
            if (look.sqrMagnitude > 1e-4f)
            {
                return look.normalized;
            }
        }

        return Vector3.forward;
    }

    /// <summary>
    /// A point is clear only if a ClearanceRadius sphere there touches no terrain and a straight
    /// ray from the anchor to it is not blocked, so a point behind a wall fails even when the space
    /// there is open.
    /// </summary>
    private static bool IsClear(Vector3 anchorPosition, Vector3 candidate)
    {
        LayerMask mask = HelperFunctions.terrainMapMask;

        if (Physics.CheckSphere(candidate, ClearanceRadius, mask, QueryTriggerInteraction.Ignore))
        {
            return false;
        }

        Vector3 delta = candidate - anchorPosition;
        float distance = delta.magnitude;
        if (distance < 0.01f)
        {
            return false;
        }

        return !Physics.Raycast(anchorPosition, delta / distance, distance, mask, QueryTriggerInteraction.Ignore);
    }

    private static bool HasGroundBelow(Vector3 candidate)
    {
        return Physics.Raycast(candidate, Vector3.down, GroundProbeDepth,
            HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore);
    }
}
