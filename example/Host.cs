/*
 * The host: does what BepInEx and the game do for the plug-in. It loads the plug-in on a GameObject
 * (Awake, Start), then plays one frame for each line of input: a KeyCode name presses that key;
 * "wheel N" turns the mouse wheel; "click TEXT" clicks the button whose text contains TEXT;
 * "wait S" lets S seconds of game time pass; "die", "down" and "wake" set the local player's
 * state; "kill NAME" kills a teammate; "me" prints the local player. Each frame prints what it drew.
 */
using System;
using System.Linq;
using Photon.Pun;
using UnityEngine;

namespace SelfResurrectionFix.Example;

public sealed class Host
{
    private readonly GameObject _cursorHandler = new GameObject("CursorHandler");
    private readonly GameObject _manager = new GameObject("BepInEx_Manager");
    private int _frame;

    public Host()
    {
        _cursorHandler.AddComponent<CursorHandler>();
        _manager.AddComponent<Plugin>();
        _manager.SendMessage("Start");
    }

    /// <summary>Takes one line of input, then moves game time on a little and runs the frame.</summary>
    public void Frame(string line)
    {
        line = line.Trim();
        Input.Pressed.Clear();
        Input.mouseScrollDelta = Vector2.zero;
        GUI.Click = null;
        string arg = line.Contains(' ') ? line[(line.IndexOf(' ') + 1)..] : string.Empty;
        Character me = Character.localCharacter;

        if (Enum.IsDefined(typeof(KeyCode), line))
        {
            Input.Pressed.Add(Enum.Parse<KeyCode>(line));
        }
        else if (line.StartsWith("wheel ") && float.TryParse(arg, out float notches))
        {
            Input.mouseScrollDelta = new Vector2(0f, notches);
        }
        else if (line.StartsWith("click "))
        {
            GUI.Click = arg;
        }
        else if (line.StartsWith("wait ") && float.TryParse(arg, out float seconds))
        {
            Time.time += seconds;
        }
        else if (line is "die" or "down" or "wake" && me != null)
        {
            me.data.dead = line == "die";
            me.data.passedOut = line == "down";
        }
        else if (line.StartsWith("kill ") && Character.AllCharacters.FirstOrDefault(c => c.characterName == arg) is Character victim)
        {
            victim.data.dead = true;
        }
        else if (line == "me" && me != null)
        {
            Console.WriteLine($"[我] 位置 {me.VirtualCenter} 死亡={me.data.dead} 昏迷={me.data.passedOut} "
                + $"物品: {string.Join("、", me.refs.items?.items ?? Enumerable.Empty<string>())}");
        }
        else
        {
            Console.WriteLine($"未知输入: {line}");
        }

        // 一帧：时间前进，游戏先锁光标，再跑插件的 Update 与 OnGUI
        Time.time += 0.02f;
        _cursorHandler.SendMessage("Update");
        _manager.SendMessage("Update");
        GUI.Drawn.Clear();
        _manager.SendMessage("OnGUI");
        Console.WriteLine($"--- 帧 {++_frame} t={Time.time:F2}s 光标={Cursor.lockState}{(Cursor.visible ? " 可见" : " 隐藏")}");
        foreach (string text in GUI.Drawn)
        {
            Console.WriteLine("    " + text);
        }
    }

    public void Unload() => _manager.SendMessage("OnDestroy");

    /// <summary>A player-controlled character with a PhotonView and a Torso part at the position.</summary>
    public static Character Spawn(string name, Vector3 position)
    {
        GameObject body = new GameObject(name);
        body.transform.position = position;
        body.AddComponent<PhotonView>();
        Character character = body.AddComponent<Character>();
        character.characterName = name;
        character.refs.ragdoll = new CharacterRagdoll();
        character.refs.ragdoll.partDict[BodypartType.Torso] = new Bodypart { position = position };
        return character;
    }
}
