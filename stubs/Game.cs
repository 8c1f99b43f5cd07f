/*
 * Stand-in for the game's own types (the game is not rebuilt): characters with their state, body
 * parts and items, the revive RPC, the cursor handler and the terrain mask. Only the members that
 * the plug-in calls, doing what the game does with them.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class Character : MonoBehaviourPun
{
    public static Character localCharacter;

    public static readonly List<Character> AllCharacters = new List<Character>();

    public CharacterData data = new CharacterData();
    public CharacterRefs refs = new CharacterRefs();
    public string characterName;
    public bool IsPlayerControlled = true;
    public bool IsGhost;

    public Vector3 VirtualCenter => transform.position;

    private void Awake() => AllCharacters.Add(this);

    /// <summary>The Torso part's position; throws when the ragdoll or its Torso is missing.</summary>
    public Vector3 GetSpectatePosition() => refs.ragdoll.partDict[BodypartType.Torso].position;

    /// <summary>
    /// Brings the character back to life at the position, body parts with it, and drops all its
    /// items, as a revive does in the game.
    /// </summary>
    public void RPCA_ReviveAtPosition(Vector3 position, bool applyStatus, int segment)
    {
        data.dead = false;
        data.passedOut = false;
        data.fullyPassedOut = false;
        transform.position = position;
        if (refs.ragdoll != null)
        {
            foreach (Bodypart part in refs.ragdoll.partDict.Values)
            {
                part.position = position;
            }
        }
        refs.items?.DropAllItems(true);
    }
}

public class CharacterData
{
    public bool dead;
    public bool passedOut;
    public bool fullyPassedOut;
    public Vector3 lookDirection;
}

public class CharacterRefs
{
    public CharacterRagdoll ragdoll;
    public CharacterItems items;
}

public class CharacterRagdoll
{
    public Dictionary<BodypartType, Bodypart> partDict = new Dictionary<BodypartType, Bodypart>();
}

public class Bodypart
{
    public Vector3 position;
}

public enum BodypartType { Torso }

public class CharacterItems
{
    public Character character;
    public List<string> items = new List<string>();

    /// <summary>Not inlined, so that a Harmony patch on it is always reached.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropAllItems(bool includeBackpack) => items.Clear();
}

/// <summary>Locks and hides the cursor every frame, as the game does in play.</summary>
public class CursorHandler : MonoBehaviour
{
    private void Update()
    {
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }
}

public static class HelperFunctions
{
    public static LayerMask terrainMapMask = new LayerMask { value = 1 };
}
