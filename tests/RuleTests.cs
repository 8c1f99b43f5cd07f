/*
 * Tests of the rules that the jobs rest on: when the menu may open, ReviveTo's refusals, the order
 * in which the landing point falls back, the rows past the last select key, and which item drops
 * the KeepPack patch lets through.
 */
using System.IO;
using SelfResurrectionFix.Example;
using UnityEngine;
using Xunit;

namespace SelfResurrectionFix.Tests;

public class RuleTests : PluginTest
{
    [Theory]
    [InlineData("missing", true, true, "本地角色尚未加载")]
    [InlineData("fullyPassedOut", true, true, "<b>复活自己</b>")]
    [InlineData("passedOut", false, true, "只有死亡状态下才能复活（AllowDownedRevive 已关闭）")]
    [InlineData("dead", false, true, "<b>复活自己</b>")]
    [InlineData("dead", true, false, "没有可用队友")]
    public void OpenMenu_FollowsThePlayersStateAndAllowDownedRevive(string state, bool allowDowned, bool teammate, string shown)
    {
        if (state != "missing")
        {
            Character me = SpawnMe();
            // SpawnMe always marks the player dead, so this line clears that flag for every state
            // but "dead"; at most one of the three flags ends up set.
            me.data.dead = state == "dead";
            me.data.passedOut = state == "passedOut";
            me.data.fullyPassedOut = state == "fullyPassedOut";
        }
        if (teammate)
        {
            Host.Spawn("bob", Bob);
        }
        // The setting is written before Load, so the plug-in finds it in its config file when it
        // starts.
        File.WriteAllText(ConfigPath, $"[Revive]\nAllowDownedRevive = {allowDowned}\n");
        Load();
        // The sister mod's test leaves its type loaded in this process, and it silences refusals.
        Plugin.SisterModPresent = false;
        Play("Home");
        Assert.Contains(shown, Screen);
    }

    [Fact]
    public void Revive_RefusesATeammateWhoDiedAfterTheListWasBuilt()
    {
        Character me = SpawnMe();
        Host.Spawn("bob", Bob);
        Load();
        // Home builds the teammate list while bob is alive; killing him afterwards and pressing
        // Alpha1 for the first row shows that the revive checks bob's state at selection time, so
        // the player stays dead.
        Play("Home", "kill bob", "Alpha1");
        Assert.True(me.data.dead);
        Assert.Contains("该队友已死亡（bob）", Screen);
    }

    [Fact]
    public void Revive_RefusesAPlayerWhoIsNoLongerDead()
    {
        Character me = SpawnMe();
        Character bob = Host.Spawn("bob", Bob);
        Load();
        me.data.dead = false;
        // ReviveTo is called directly, skipping the menu, so the refusal comes from ReviveTo's own
        // check; the player keeps the spawn position (0, 1, 0).
        ReviveLogic.ReviveTo(bob);
        Assert.Equal("当前状态无法复活", Plugin.HintText);
        Assert.Equal("(0.00, 1.00, 0.00)", me.VirtualCenter.ToString());
    }

    /// <summary>
    /// The expected points trace the fallbacks: with no ground the point lies 2.5 m from bob toward
    /// the player, at (2.5, 1, 0); with ground only on bob's side it swings round bob to (3.23, 1,
    /// 1.77), still about 2.5 m from him; boxed in, it sits at bob's own x and z; with no torso
    /// parts it is (5, 3, 0).
    /// </summary>
    [Theory]
    [InlineData("ground on bob's side only", "(3.23, 1.00, 1.77)")]
    [InlineData("no ground", "(2.50, 1.00, 0.00)")]
    [InlineData("boxed in", "(5.00, 1.25, 0.00)")]
    [InlineData("no torso", "(5.00, 3.00, 0.00)")]
    public void Revive_LandingPointFallsBackInOrder(string world, string landing)
    {
        Character me = SpawnMe();
        Character bob = Host.Spawn("bob", Bob);
        switch (world)
        {
            case "ground on bob's side only":
                // The only floor now spans x 3 to 9, so the straight-line point at x 2.5 has no
                // ground under it.
                Physics.Boxes[0] = (new Vector3(3f, -1f, -9f), new Vector3(9f, 0f, 9f));
                break;
            case "no ground":
                Physics.Boxes.Clear();
                break;
            case "boxed in":
                // This solid block, from x 1 to 9 and z -4 to 4 and up to y 3, fills the space
                // around bob.
                Physics.Boxes.Add((new Vector3(1f, -1f, -4f), new Vector3(9f, 3f, 4f)));
                break;
            default:
                // The "no torso" case empties bob's ragdoll part list.
                bob.refs.ragdoll.partDict.Clear();
                break;
        }
        Load();
        Play("Home", "Alpha1");
        Assert.False(me.data.dead);
        Assert.Equal(landing, me.VirtualCenter.ToString());
    }

    [Fact]
    public void RowsPastTheNineteenth_HaveNoKey()
    {
        Character me = SpawnMe();
        // Twenty teammates stand at x = 3, 6 … 60, one more than the keyed rows.
        for (int i = 1; i <= 20; i++)
        {
            Host.Spawn($"T{i:D2}", new Vector3(i * 3f, 1f, 0f));
        }
        Load();
        Play("Home");
        Assert.Contains("<b>[P]</b>  T19", Screen);
        Assert.Contains("<b>[-]</b>  T20", Screen);

        // P is row 19's key, so the revive goes to T19 at x 57 (19 × 3) and lands 2.5 m from him.
        Play("P");
        Assert.Equal(2.5f, Vector3.Distance(me.VirtualCenter, new Vector3(57f, 1f, 0f)), 3);
    }

    [Fact]
    public void KeepPack_LetsAnotherPlayersDropAndADropOutsideAReviveGoAhead()
    {
        Character me = SpawnMe();
        Character bob = Host.Spawn("bob", Bob);
        bob.refs.items = new CharacterItems { character = bob, items = { "绳子" } };
        Load();
        // The suppressor is not armed, so the local player's drop goes ahead and empties the list.
        me.refs.items.DropAllItems(true);
        Assert.Empty(me.refs.items.items);

        // Even while armed, the drop belongs to bob, not the local player, so his items still
        // drop.
        ReviveDropSuppressor.Arm();
        bob.refs.items.DropAllItems(true);
        Assert.Empty(bob.refs.items.items);
    }
}
