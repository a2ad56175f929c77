/*
 * Stand-in for the game's own types that the plug-in reads: its characters, the connection log
 * that shows join and leave lines (and now chat), and the list of muted players. Only the members
 * that the plug-in uses are here.
 */
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public sealed class Character : MonoBehaviour
{
    public static readonly List<Character> AllCharacters = new List<Character>();
    public static Character? localCharacter;

    public PhotonView photonView = new PhotonView();
    public CharacterData data = new CharacterData();
    public CharacterRefs refs = new CharacterRefs();

    private void Awake() { AllCharacters.Add(this); }
    private void OnDestroy() { AllCharacters.Remove(this); }
}

public sealed class CharacterData
{
    public bool dead;
    public bool fullyPassedOut;
}

public sealed class CharacterRefs
{
    public CharacterCustomization? customization = new CharacterCustomization();
}

public sealed class CharacterCustomization
{
    public Color PlayerColor = Color.white;
}

public static class Muting
{
    public static readonly List<Player> IgnoredPlayers = new List<Player>();
}

public sealed class PlayerConnectionLog : MonoBehaviour
{
    public readonly List<string> currentLog = new List<string>();
    // The text that the log shows, one line a message.
    public string text = "";

    public string GetColorTag(Color c)
    {
        return $"<color=#{(int)(c.r * 255):X2}{(int)(c.g * 255):X2}{(int)(c.b * 255):X2}>";
    }

    public void AddMessage(string message)
    {
        currentLog.Add(message);
        RebuildString();
        StartCoroutine(TimeoutMessageRoutine());
    }

    public void RebuildString()
    {
        text = string.Join("\n", currentLog);
    }

    // The game's own timeout: each message goes after a fixed time.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator TimeoutMessageRoutine()
    {
        yield return new WaitForSeconds(5f);
        if (currentLog.Count > 0) currentLog.RemoveAt(0);
        RebuildString();
    }
}
