/*
 * The base of every test: a clean world and plug-in state, the console captured as the log, and
 * the example Host to load the plug-in and play frames as a player does. Tests run one at a time,
 * because the plug-in and the stand-ins keep their state in static fields.
 */
using System;
using System.IO;
using BepInEx;
using SelfResurrectionFix.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelfResurrectionFix.Tests;

public abstract class PluginTest : IDisposable
{
    private readonly TextWriter _console = Console.Out;
    protected readonly StringWriter Log = new StringWriter();
    protected Host Game;

    /// <summary>Where the teammate bob stands, 5 m from the local player.</summary>
    protected static readonly Vector3 Bob = new Vector3(5f, 1f, 0f);

    protected PluginTest()
    {
        Paths.ConfigPath = Directory.CreateTempSubdirectory("srf-").FullName;
        Console.SetOut(Log);
        Character.AllCharacters.Clear();
        Character.localCharacter = null;
        Physics.Boxes.Clear();
        Physics.Boxes.Add((new Vector3(-100f, -1f, -100f), new Vector3(100f, 0f, 100f)));
        Time.time = 0f;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        GUI.Drawn.Clear();
        Plugin.LastRevive = -999f;
        Plugin.MenuVisible = false;
        Plugin.HintExpire = -1f;
        Plugin.Scroll = Vector2.zero;
        ReviveDropSuppressor.Disarm();
    }

    protected static string ConfigPath => Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg");

    protected static string Screen => string.Join("\n", GUI.Drawn);

    /// <summary>The local player, dead at the origin and carrying two items.</summary>
    protected static Character SpawnMe()
    {
        Character me = Host.Spawn("我", new Vector3(0f, 1f, 0f));
        me.data.dead = true;
        me.refs.items = new CharacterItems { character = me, items = { "绳子", "急救包" } };
        Character.localCharacter = me;
        return me;
    }

    protected void Load() => Game = new Host();

    protected void Play(params string[] lines)
    {
        foreach (string line in lines)
        {
            Game.Frame(line);
        }
    }

    public void Dispose()
    {
        Game?.Unload();
        Console.SetOut(_console);
        Directory.Delete(Paths.ConfigPath, true);
    }
}
