/*
 * One short test for each job in shared/JOBS.md, played through the example Host as a player
 * plays it, asserting what the player would see or get.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using SelfResurrectionFix.Example;
using UnityEngine;
using Xunit;

namespace SelfResurrectionFix.Tests;

/// <summary>
/// Plays the plug-in through the example host. Each test sets up characters, terrain boxes or the
/// settings file, then loads the plug-in with the inherited helpers. It feeds host input lines
/// through Play and asserts on the drawn texts, the log, the settings file or the characters'
/// state. Two tests define types at run time, named as other mods' plug-ins; such types stay in the
/// process, so the legacy one is built once and shared. LegacyUpdates holds a static counter that
/// the emitted Update bumps, so a test can see whether that body still ran.
/// </summary>
public class JobTests : PluginTest
{
    /// <summary>
    /// Created once and shared by both cases of the takeover theory, because a Run-mode dynamic
    /// assembly is never unloaded and each DefineMod call would add another type with the same full
    /// name.
    /// </summary>
    private static readonly Lazy<Type> LegacyHost = new Lazy<Type>(() => DefineMod("SelfResurrection.Plugin", typeof(LegacyUpdates).GetMethod(nameof(LegacyUpdates.Run))));

    /// <summary>
    /// Public so that IL emitted in another assembly can call Run. Count is shared by the whole
    /// process, so the test resets it just before invoking.
    /// </summary>
    public static class LegacyUpdates
    {
        public static int Count;

        public static void Run() => Count++;
    }

    /// <summary>Another mod's plug-in type, loaded into this process for good.</summary>
    private static Type DefineMod(string fullName, MethodInfo update = null)
    {
        // Each mod gets its own dynamic assembly and module named after it. CreateType adds a
        // public parameterless constructor when none is defined, which Activator.CreateInstance
        // below relies on.
        TypeBuilder type = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName(fullName), AssemblyBuilderAccess.Run)
            .DefineDynamicModule(fullName).DefineType(fullName, TypeAttributes.Public);
        // Without an update method, the type carries nothing but its full name.
        if (update != null)
        {
            // The emitted Update only calls the given static method and returns, so each run of it
            // adds one to Count.
            ILGenerator il = type.DefineMethod("Update", MethodAttributes.Public, typeof(void), Type.EmptyTypes).GetILGenerator();
            il.Emit(OpCodes.Call, update);
            il.Emit(OpCodes.Ret);
        }
        return type.CreateType();
    }

    [Fact]
    public void Load_KeepsTheFilesValueRemovesTheStaleKeyAndWritesAllEightSettings()
    {
        // The file holds Cooldown = 7 and ExtraHeightOffset, a key the test expects to be gone
        // once the plug-in has loaded.
        File.WriteAllText(ConfigPath, "[Revive]\nCooldown = 7\nExtraHeightOffset = 0.5\n");
        Load();

        string file = File.ReadAllText(ConfigPath);
        Assert.Contains("Cooldown = 7", file);
        Assert.DoesNotContain("ExtraHeightOffset", file);
        // These seven plus Cooldown make the eight settings. Since the file gave only Cooldown,
        // these are the values the plug-in writes on its own.
        foreach (string setting in new[] { "MenuKey = Home", "ReviveOffsetUp = 2", "ApplyPostReviveStatus = False",
                     "AllowDownedRevive = True", "KeepPack = True", "LogRevive = True", "DisableLegacyHost = True" })
        {
            Assert.Contains(setting, file);
        }
        Assert.Contains("SelfResurrectionFix 1.1.0 loaded. menuKey=Home;", Log.ToString());
    }

    [Theory]
    [InlineData(true, 0)]
    [InlineData(false, 1)]
    public void LegacyTakeover_StopsTheOldModsUpdateOnlyWhenDisableLegacyHostIsOn(bool disable, int runs)
    {
        // The legacy mod's type is created before Load, as a mod loaded earlier would be.
        Type legacy = LegacyHost.Value;
        // bool interpolates as True or False, which the config stub converts back with the
        // invariant culture.
        File.WriteAllText(ConfigPath, $"[Compat]\nDisableLegacyHost = {disable}\n");
        Load();

        LegacyUpdates.Count = 0;
        // Worked cases: with the takeover on, Count stays 0; with it off, the call reaches Run
        // once.
        legacy.GetMethod("Update").Invoke(Activator.CreateInstance(legacy), null);
        Assert.Equal(runs, LegacyUpdates.Count);
        Assert.Equal(!disable, Log.ToString().Contains("DisableLegacyHost=false"));
    }

    [Fact]
    public void SisterMod_LeavesTheMenuKeyWhileAliveWithoutAHint()
    {
        // Alive, so the menu key yields the warning hint instead of a menu.
        SpawnMe().data.dead = false;
        Load();
        Play("Home");
        Assert.Contains("只有死亡/昏迷状态下才能复活", Screen);

        // The first instance is unloaded, and the sister mod's type is defined before loading
        // again.
        Game.Unload();
        DefineMod("ReviveOthersFix.Plugin");
        Load();
        // The 4 seconds outlast the three-second hint of the first load, so the empty draw list
        // shows that the menu key did nothing.
        Play("wait 4", "Home");
        Assert.Empty(GUI.Drawn);
    }

    [Fact]
    public void HotReload_TakesAnEditedMenuKeyWithoutARestart()
    {
        SpawnMe();
        Host.Spawn("bob", Bob);
        Load();
        Play("wait 0");

        File.WriteAllText(ConfigPath, File.ReadAllText(ConfigPath).Replace("MenuKey = Home", "MenuKey = PageUp"));
        // A later write time than at load marks the file as edited; the extra minute keeps it
        // later even if both writes fall in one clock tick.
        File.SetLastWriteTimeUtc(ConfigPath, DateTime.UtcNow.AddMinutes(1));
        Play("wait 3", "PageUp");
        Assert.Contains("<b>复活自己</b>", Screen);
    }

    [Fact]
    public void OpenMenu_WhenDeadStartsAtTheTopEachTime()
    {
        SpawnMe();
        Host.Spawn("bob", Bob);
        Load();
        // PageDown scrolls, Escape closes and Home reopens. An offset of 0 afterwards shows that
        // reopening starts from the top.
        Play("Home", "PageDown", "Escape", "Home");
        Assert.Contains("<b>复活自己</b>", Screen);
        Assert.Contains("<scroll 0>", Screen);
    }

    [Fact]
    public void TeammateList_KeepsUsableTeammatesByNameAndLogsEachSkip()
    {
        SpawnMe();
        // Spawned as carol, bob, Alice, the reverse of the expected rows, so the order comes from
        // the names and not from spawning. carol is passed out and is still listed.
        Host.Spawn("carol", new Vector3(0f, 1f, 5f)).data.passedOut = true;
        Host.Spawn("bob", Bob);
        Host.Spawn("Alice", new Vector3(-5f, 1f, 0f));
        Host.Spawn("机器人", Bob).IsPlayerControlled = false;
        Host.Spawn("Mallory", Bob).data.dead = true;
        Host.Spawn("Ghost", Bob).IsGhost = true;
        Host.Spawn("Gone", Bob).gameObject.SetActive(false);
        Host.Spawn("Hidden", new Vector3(0f, 5000f, -5000f));
        Host.Spawn("Sunk", new Vector3(0f, -60f, 0f));
        // A character without a PhotonView, which Host.Spawn would have added.
        new GameObject("NoView").AddComponent<Character>().characterName = "NoView";
        Load();
        Play("Home");

        string[] rows = GUI.Drawn.Where(t => t.StartsWith("<b>[")).ToArray();
        // Of ten other characters, three are listed and each of the other seven is logged as a
        // skip. The local player is neither listed nor logged.
        Assert.Equal(3, rows.Length);
        Assert.StartsWith("<b>[1]</b>  Alice", rows[0]);
        Assert.StartsWith("<b>[2]</b>  bob", rows[1]);
        Assert.StartsWith("<b>[3]</b>  carol", rows[2]);
        foreach (string skip in new[] { "机器人: 不是玩家角色", "Mallory: 已死亡", "Ghost: 已是幽灵", "Gone: 实例未激活",
                     "Hidden: 位置在死亡隐藏点附近", "Sunk: 位置在地下", "NoView: 没有 PhotonView" })
        {
            Assert.Contains("[target] 跳过 " + skip, Log.ToString());
        }
        Assert.DoesNotContain("跳过 我", Log.ToString());
    }

    [Fact]
    public void MenuOnScreen_DrawsItsRowsAndClosesItselfWhenThePlayerWakes()
    {
        SpawnMe();
        // Only fullyPassedOut is set, with dead and passedOut false, and the row still carries the
        // tag.
        Host.Spawn("bob", new Vector3(3f, 5f, 0f)).data.fullyPassedOut = true;
        Load();
        Play("Home");
        // The whole draw list in order: two heading lines, the scroll offset, one row, three help
        // lines and the close button.
        Assert.Equal(new[]
        {
            "<b>复活自己</b>",
            "选中的人会成为 <color=#8ee8ff>你</color> 的落点",
            "<scroll 0>",
            "<b>[1]</b>  bob <color=#ffaa00>[昏迷]</color>  H:5m  距离:5m",
            "<size=10>选择：点击列表项 或 按数字/字母键 [1-9 Q-P]</size>",
            "<size=10>翻页：↑↓ 逐行 / PageUp Down 大幅 / 鼠标滚轮</size>",
            "<size=10>H=高度 距离=直线距离 关闭：ESC 或再次按菜单键</size>",
            "关闭 (ESC)",
        }, GUI.Drawn);

        // Waking closes the menu, and dying again in the next frame does not reopen it.
        Play("wake", "die");
        Assert.Empty(GUI.Drawn);
    }

    [Theory]
    [InlineData("Alpha2")]
    [InlineData("click bob")]
    public void PickByKeyOrClick_RevivesBesideThatTeammate(string pick)
    {
        Character me = SpawnMe();
        Host.Spawn("Alice", new Vector3(-5f, 1f, 0f));
        Host.Spawn("bob", Bob);
        Load();
        Play("Home", pick);
        Assert.False(me.data.dead);
        Assert.Equal("(2.50, 1.00, 0.00)", me.VirtualCenter.ToString());
    }

    [Theory]
    [InlineData("Escape")]
    [InlineData("Home")]
    [InlineData("click 关闭")]
    public void Close_HidesTheMenuAndRevivesNobody(string close)
    {
        Character me = SpawnMe();
        Host.Spawn("bob", Bob);
        Load();
        // Home closes as a second press of the menu key. The click matches the close button by
        // part of its text, since GUI.Button tests with Contains.
        Play("Home", close, "wait 0");
        Assert.Empty(GUI.Drawn);
        Assert.True(me.data.dead);
    }

    [Fact]
    public void Scroll_MovesByArrowsPagesAndWheelButNeverAboveTheTop()
    {
        SpawnMe();
        Host.Spawn("bob", Bob);
        Load();
        List<string> offsets = new List<string>();
        // Worked offsets: an arrow or wheel notch moves 40 and a page moves 200, so 0, 40, 240,
        // 280 going down and back to 0. The last UpArrow stays at 0. A negative wheel value
        // scrolls down.
        foreach (string line in new[] { "Home", "DownArrow", "PageDown", "wheel -1", "UpArrow", "PageUp", "wheel 1", "UpArrow" })
        {
            Play(line);
            offsets.Add(GUI.Drawn.Single(t => t.StartsWith("<scroll")));
        }
        Assert.Equal(new[] { "<scroll 0>", "<scroll 40>", "<scroll 240>", "<scroll 280>", "<scroll 240>", "<scroll 40>", "<scroll 0>", "<scroll 0>" }, offsets);
    }

    [Fact]
    public void Revive_GoesAroundAWallToGroundAndThenWaitsForTheCooldown()
    {
        Character me = SpawnMe();
        Host.Spawn("bob", Bob);
        // Without this box the pick lands at (2.50, 1.00, 0.00), as in the pick test. With it, the
        // landing moves aside to (3.23, 1.00, 1.77).
        Physics.Boxes.Add((new Vector3(3f, 0f, -1f), new Vector3(3.6f, 3f, 1f)));
        Load();
        Play("Home", "Alpha1");
        Assert.False(me.data.dead);
        Assert.Equal("(3.23, 1.00, 1.77)", me.VirtualCenter.ToString());
        Assert.Contains("已复活并落到 [bob] 身边", Screen);

        // The second attempt falls inside the cooldown, so the player stays dead and the hint
        // gives the time left.
        Play("die", "Home", "Alpha1");
        Assert.True(me.data.dead);
        Assert.Contains("冷却中，还需 1.4s", Screen);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void KeepPack_KeepsTheItemsOnReviveOnlyWhenOn(bool keep)
    {
        Character me = SpawnMe();
        Host.Spawn("bob", Bob);
        File.WriteAllText(ConfigPath, $"[Revive]\nKeepPack = {keep}\n");
        Load();
        Play("Home", "Alpha1");
        Assert.False(me.data.dead);
        // With KeepPack off, the revive's DropAllItems empties the list; with it on, two items
        // remain.
        Assert.Equal(keep ? 2 : 0, me.refs.items.items.Count);
    }

    [Fact]
    public void Cursor_IsFreeWhileTheMenuIsOpenAndLockedOnceItCloses()
    {
        SpawnMe();
        Host.Spawn("bob", Bob);
        Load();
        // The host runs CursorHandler's Update, which locks and hides the cursor, before the
        // plug-in's Update each frame. A free, visible cursor here therefore comes from the
        // plug-in overriding that lock.
        Play("Home", "wait 0");
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        Assert.True(Cursor.visible);

        Play("Escape", "wait 0");
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Assert.False(Cursor.visible);
    }

    [Fact]
    public void Hint_ShowsOneAtATimeForThreeSecondsAfterTheMenuCloses()
    {
        SpawnMe();
        Host.Spawn("bob", Bob);
        Load();
        Play("Home", "Alpha1");
        Assert.Contains("已复活并落到 [bob] 身边", Screen);
        // HintIsError is static on Plugin: false after the success hint, true after the cooldown
        // hint.
        Assert.False(Plugin.HintIsError);

        Play("die", "Home", "Alpha1");
        // The new hint replaces the earlier one rather than adding a line.
        Assert.DoesNotContain("已复活", Screen);
        Assert.Contains("冷却中", Screen);
        Assert.True(Plugin.HintIsError);

        // Each frame adds its own 0.02 s, so the hint is still drawn 2.82 s after this point and
        // gone after 3.04 s.
        Play("wait 2.8");
        Assert.Contains("冷却中", Screen);
        Play("wait 0.2");
        Assert.Empty(GUI.Drawn);
    }

    [Fact]
    public void Unload_RemovesEveryPatchOfThePlugin()
    {
        Load();
        Assert.NotEmpty(OwnPatches());
        Game.Unload();
        Assert.Empty(OwnPatches());
    }

    /// <summary>
    /// Methods whose patch info lists the plug-in's Guid among its owners; after unload the list
    /// must be empty.
    /// </summary>
    private static IEnumerable<MethodBase> OwnPatches() =>
        Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid));
}
