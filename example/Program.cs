/*
 * The example: builds a small world on the stand-ins, loads the plug-in through Host, then plays
 * one frame for each line of standard input until it ends, and unloads the plug-in.
 */
using System;
using System.IO;
using BepInEx;
using SelfResurrectionFix.Example;
using UnityEngine;

Paths.ConfigPath = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");

// 地面，以及 bob 朝向本地玩家一侧的一堵墙
Physics.Boxes.Add((new Vector3(-50f, -1f, -50f), new Vector3(50f, 0f, 50f)));
Physics.Boxes.Add((new Vector3(8f, 0f, -1f), new Vector3(8.6f, 3f, 1f)));

Character me = Host.Spawn("我", new Vector3(0f, 1f, 0f));
me.data.dead = true;
me.refs.items = new CharacterItems { character = me, items = { "绳子", "急救包", "指南针" } };
Character.localCharacter = me;

Host.Spawn("Alice", new Vector3(-6f, 1f, 4f));
Host.Spawn("bob", new Vector3(10f, 1f, 0f));
Host.Spawn("Carol", new Vector3(3f, 1f, -9f)).data.passedOut = true;
foreach (string name in new[] { "Dave", "Erin", "Frank", "Grace", "Heidi", "Ivan", "Judy" })
{
    Host.Spawn(name, new Vector3(name.Length * 4f, 1f, name.Length * -3f));
}
Host.Spawn("机器人", new Vector3(5f, 1f, 5f)).IsPlayerControlled = false;
Host.Spawn("Mallory", new Vector3(-4f, 1f, -4f)).data.dead = true;

Host host = new Host();
string line;
while ((line = Console.ReadLine()) != null)
{
    host.Frame(line);
}
host.Unload();
