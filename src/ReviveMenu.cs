/*
 * Builds and draws the centred IMGUI revive menu that lists teammates the local player can respawn
 * beside, plus a large screen hint. TargetCollector.Rebuild fills a caller-owned list by filtering
 * and name-sorting every character, and ReviveMenu.Draw renders that list each GUI pass. Clicking
 * a row hides the menu and hands the chosen character to ReviveLogic.ReviveTo. Rows are re-checked
 * at draw time, because a teammate can die between rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SelfResurrectionFix
{
    /// <summary>
    /// 队友列表菜单（IMGUI）。
    ///
    /// 选中的队友会成为你的复活落点，由 ReviveLogic.ReviveTo 处理。
    ///
    /// 选择方式：
    ///   - 鼠标点击列表项
    ///   - 数字 1-9 / Q-P 键（按列表顺序）
    /// </summary>
    static class ReviveMenu
    {
        const float PanelW = 400f;
        const float PanelH = 430f;
        const float ListH  = 250f;

        /// <summary>
        /// Closes the menu and draws nothing when the local character or its data is missing or
        /// Plugin.CanUseMenu rejects it. The panel is centred: on a 1920x1080 screen it starts at
        /// (760, 325).
        /// </summary>
        internal static void Draw(List<Character> targets, ref Vector2 scroll)
        {
            Character local = Character.localCharacter;
            if (local == null || local.data == null || !Plugin.CanUseMenu(local))
            {
                Plugin.MenuVisible = false;
                return;
            }

            Rect panel = new Rect((Screen.width - PanelW) / 2f, (Screen.height - PanelH) / 2f, PanelW, PanelH);
            // The tint is saved and restored so the translucent black backdrop colour does not
            // leak into the labels and buttons drawn afterwards.
            Color oldColor = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.88f);
            GUI.DrawTexture(panel, Texture2D.whiteTexture);
            GUI.color = oldColor;

            // EndArea sits in finally so BeginArea and EndArea stay paired even if a row throws;
            // unpaired layout groups break IMGUI for the rest of the frame.
            GUILayout.BeginArea(panel);
            try
            {
                GUILayout.Space(6f);
                GUILayout.Label("<b>复活自己</b>", Style(18));
                GUILayout.Label("选中的人会成为 <color=#8ee8ff>你</color> 的落点", Style(12));
                GUILayout.Space(4f);

                DrawList(targets, local, ref scroll);

                GUILayout.Space(4f);
                GUILayout.Label("<size=10>选择：点击列表项 或 按数字/字母键 [1-9 Q-P]</size>", Style(10));
                GUILayout.Label("<size=10>翻页：↑↓ 逐行 / PageUp Down 大幅 / 鼠标滚轮</size>", Style(10));
                GUILayout.Label("<size=10>H=高度 距离=直线距离 关闭：ESC 或再次按菜单键</size>", Style(10));
                GUILayout.Space(2f);

                if (GUILayout.Button("关闭 (ESC)", Style(12), GUILayout.Height(26f)))
                {
                    Plugin.MenuVisible = false;
                }
            }
            finally
            {
                GUILayout.EndArea();
            }
        }

        // ---------------------- 列表 ----------------------

        static void DrawList(List<Character> targets, Character local, ref Vector2 scroll)
        {
            // An empty list shows a message instead of an empty scroll view.
            if (targets.Count == 0)
            {
                GUILayout.Label("没有可用队友", Style(14));
                return;
            }

            scroll = GUILayout.BeginScrollView(scroll, GUILayout.Height(ListH));
            try
            {
                // Iterates a copy, so a rebuild or click handler that changes the list cannot
                // disturb this loop.
                Character[] snapshot = targets.ToArray();
                for (int i = 0; i < snapshot.Length; i++)
                {
                    Character c = snapshot[i];
                    if (c == null || c.data == null) continue;
                    // Skipping a row keeps index i, so hotkey labels still match list positions,
                    // and later rows keep their key.
                    if (c.data.dead) continue;

                    // Rows past the number of select keys show "-". Stripping "Alpha" turns a key
                    // name like "Alpha3" into "3".
                    string key = i < Plugin.SelectKeys.Length ? Plugin.SelectKeys[i].ToString().Replace("Alpha", string.Empty) : "-";
                    string name = c.characterName ?? "(未知)";
                    string status = TargetCollector.StatusLabel(c);
                    string desc = Describe(c, local);

                    if (GUILayout.Button("<b>[" + key + "]</b>  " + name + status + desc, Style(14), GUILayout.Height(32f)))
                    {
                        // The menu is hidden before reviving, so it is already closed if ReviveTo
                        // fails or throws.
                        Plugin.MenuVisible = false;
                        ReviveLogic.ReviveTo(c);
                    }

                    GUILayout.Space(2f);
                }
            }
            finally
            {
                // Paired with BeginScrollView for the same reason as EndArea above.
                GUILayout.EndScrollView();
            }
        }

        /// <summary>
        /// Returns height and distance text, or an empty string if the target position fails IsSane
        /// or any read throws. A target at y=123.6 that is 40.2 units away gives "  H:124m
        /// 距离:40m".
        /// </summary>
        static string Describe(Character c, Character local)
        {
            string desc = string.Empty;
            try
            {
                Vector3 pos = c.VirtualCenter;
                if (!IsSane(pos)) return desc;

                desc += $"  H:{pos.y:F0}m";
                Vector3 localPos = local.VirtualCenter;
                // Distance is left out when the local position is invalid, but the height is
                // kept.
                if (IsSane(localPos))
                {
                    desc += $"  距离:{Vector3.Distance(localPos, pos):F0}m";
                }
            }
            catch { }

            return desc;
        }

        /// <summary>
        /// Rejects NaN and infinite components and any height outside the open range (-50, 1000),
        /// so impossible coordinates are never shown.
        /// </summary>
        static bool IsSane(Vector3 v) => !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z)
                                     && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z)
                                     && v.y > -50f && v.y < 1000f;

        // ---------------------- Hint ----------------------

        internal static void DrawHint(string text, bool isError)
        {
            // Draws the text twice in black, offset 2 pixels each way, then once in colour at (20,
            // 20) on top, giving a drop-shadow outline. Red means an error and green means
            // anything else.
            var hintStyle = new GUIStyle(GUI.skin.label) { fontSize = 32, fontStyle = FontStyle.Bold };
            Color hintColor = isError ? new Color(1f, 0.5f, 0.5f) : new Color(0.6f, 1f, 0.6f);
            Color oldColor = GUI.color;
            GUI.color = Color.black;
            GUI.Label(new Rect(22f, 22f, 1200f, 60f), text, hintStyle);
            GUI.Label(new Rect(18f, 18f, 1200f, 60f), text, hintStyle);
            GUI.color = hintColor;
            GUI.Label(new Rect(20f, 20f, 1200f, 60f), text, hintStyle);
            GUI.color = oldColor;
        }

        /// <summary>
        /// Builds a new bold rich-text style on every call. It is white normally and yellow on
        /// hover, which is what highlights the row buttons.
        /// </summary>
        static GUIStyle Style(int size) => new GUIStyle(GUI.skin.label)
        {
            fontSize = size,
            fontStyle = FontStyle.Bold,
            richText = true,
            normal = { textColor = Color.white },
            hover  = { textColor = Color.yellow }
        };
    }

    /// <summary>
    /// 收集"有效的复活目标"——必须是玩家操控、未死亡、不是指自己。
    /// 不限"昏摔"：昏迷的人也可以把你叫过来救，只要他们的位置有效。
    /// </summary>
    static class TargetCollector
    {
        /// <summary>
        /// Characters within 500 units of this fixed point are treated as not really in the world.
        /// </summary>
        static readonly Vector3 DeathHideSpot = new Vector3(0f, 5000f, -5000f);

        internal static void Rebuild(List<Character> into)
        {
            // The list is cleared first, so every early return leaves it empty instead of holding
            // stale targets.
            into.Clear();

            Character local = Character.localCharacter;
            if (local == null || local.data == null) return;

            // 拍照式枚举，避免遍历时集合被改动
            Character[] all;
            try
            {
                all = Character.AllCharacters.ToArray();
            }
            catch (Exception e)
            {
                // A failed read of AllCharacters is logged as a warning and leaves no targets.
                Plugin.Log?.LogWarning($"[target] 读取 AllCharacters 失败: {e.Message}");
                return;
            }

            try
            {
                foreach (Character c in all)
                {
                    if (!IsUsableAlly(c, local, out string reason))
                    {
                        // Reasons are logged only when LogRevive is on. Null entries and the local
                        // player are skipped without logging.
                        if (Plugin.LogRevive.Value && c != null && c != local)
                            Plugin.Log?.LogInfo($"[target] 跳过 {c.characterName ?? "(未命名)"}: {reason}");
                        continue;
                    }

                    into.Add(c);
                }

                // Sorting by name, ignoring case, gives the menu and its hotkeys a stable order
                // across rebuilds. Null names sort as empty, so they come first.
                into.Sort((a, b) => string.Compare(a.characterName ?? string.Empty, b.characterName ?? string.Empty, StringComparison.OrdinalIgnoreCase));

                if (Plugin.LogRevive.Value)
                    Plugin.Log?.LogInfo($"[target] 收集到 {into.Count} 名可用队友");
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError($"[target] 收集目标失败: {e}");
            }
        }

        /// <summary>
        /// Returns true only if every check passes. The cheap null and identity checks come first
        /// so that later checks never dereference a missing object.
        /// </summary>
        static bool IsUsableAlly(Character c, Character local, out string reason)
        {
            reason = string.Empty;

            if (c == null)                       { reason = "实例为空"; return false; }
            if (c.data == null)                  { reason = "数据未加载"; return false; }
            if (c == local)                      { reason = "是自己"; return false; }
            if (!c.IsPlayerControlled)           { reason = "不是玩家角色"; return false; }
            if (c.photonView == null)            { reason = "没有 PhotonView"; return false; }
            if (c.data.dead)                     { reason = "已死亡"; return false; }

            try
            {
                // If reading IsGhost throws, the exception is swallowed and the character is
                // treated as not a ghost.
                if (c.IsGhost)                   { reason = "已是幽灵"; return false; }
            }
            catch { }

            try
            {
                // Unlike the ghost check, a failure to read activeInHierarchy rejects the
                // character.
                if (!c.gameObject.activeInHierarchy)
                {
                    reason = "实例未激活";
                    return false;
                }
            }
            catch
            {
                reason = "读取 activeInHierarchy 失败";
                return false;
            }

            try
            {
                // One bad coordinate is enough to reject the character. Unlike IsSane, there is no
                // upper height limit here, only the hide-spot distance and the -50 floor.
                Vector3 pos = c.VirtualCenter;
                if (float.IsNaN(pos.x) || float.IsNaN(pos.y) || float.IsNaN(pos.z) ||
                    float.IsInfinity(pos.x) || float.IsInfinity(pos.y) || float.IsInfinity(pos.z))
                {
                    reason = $"位置非数值 {pos}";
                    return false;
                }

                if (Vector3.Distance(pos, DeathHideSpot) < 500f)
                {
                    reason = $"位置在死亡隐藏点附近 {pos}";
                    return false;
                }

                // 排除卡进地下的角色
                if (pos.y < -50f)
                {
                    reason = $"位置在地下 {pos}";
                    return false;
                }
            }
            catch (Exception e)
            {
                reason = $"读取位置失败: {e.Message}";
                return false;
            }

            return true;
        }

        /// <summary>
        /// fullyPassedOut is checked before passedOut, so a fully passed-out character always gets
        /// the stronger label. Any read failure gives no label.
        /// </summary>
        internal static string StatusLabel(Character c)
        {
            try
            {
                CharacterData cd = c.data;
                if (cd.fullyPassedOut) return " <color=#ffaa00>[昏迷]</color>";
                if (cd.passedOut)      return " <color=#ffd93d>[半昏迷]</color>";
            }
            catch { }

            return string.Empty;
        }
    }
}
