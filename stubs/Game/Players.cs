// Stand-in for the game: players, their voice, labels and chat bubbles, the run and the game's helpers.
#pragma warning disable CS0414 // fields the plugin reads by name
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using TMPro;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    public PlayerAvatarVisuals playerAvatarVisuals;
    private bool isDisabled;
    private Vector3 LastNavmeshPosition;
    private string playerName;
    private PlayerVoiceChat voiceChat;
    private PlayerCosmetics playerCosmetics;

    internal string Name => playerName;
    internal PlayerCosmetics Cosmetics => playerCosmetics;

    // Host: a player with head, voice, cosmetics and (others) a name label; the local one gets the controller and grabber.
    public static PlayerAvatar Spawn(string name, Vector3 position, bool local)
    {
        var root = new GameObject(name);
        root.transform.position = position;
        var avatar = root.AddComponent<PlayerAvatar>();
        avatar.playerName = name;
        avatar.LastNavmeshPosition = position;
        var head = new GameObject("Head");
        head.transform.SetParent(root.transform, false);
        head.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        avatar.playerAvatarVisuals = head.AddComponent<PlayerAvatarVisuals>();
        avatar.playerAvatarVisuals.headLookAtTransform = head.transform;
        var voice = new GameObject("Voice");
        voice.transform.SetParent(head.transform, false);
        avatar.voiceChat = voice.AddComponent<PlayerVoiceChat>();
        avatar.voiceChat.ttsVoice = voice.AddComponent<TTSVoice>();
        avatar.voiceChat.ttsAudioSource = voice.AddComponent<AudioSource>();
        avatar.playerCosmetics = root.AddComponent<PlayerCosmetics>();
        if (GameDirector.instance) GameDirector.instance.PlayerList.Add(avatar);
        if (local)
        {
            root.AddComponent<PlayerController>().playerAvatar = avatar;
            root.AddComponent<PhysGrabber>().playerAvatar = avatar;
        }
        else if (WorldSpaceUIParent.instance)
        {
            var label = new GameObject("Name " + name);
            label.transform.SetParent(WorldSpaceUIParent.instance.transform, false);
            var text = label.AddComponent<TextMeshProUGUI>();
            text.text = name;
            var tag = label.AddComponent<WorldSpaceUIPlayerName>();
            tag.text = text;
            tag.Follow(avatar);
        }
        return avatar;
    }

    // Host: a chat message arriving from this player, handed on as the game's chat RPC does.
    public void ReceiveChat(string message) => ChatMessageSpeak(message, false, "en");

    public void Die() => isDisabled = true;

    private void Update() => LastNavmeshPosition = transform.position;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ChatMessageSpeak(string _message, bool crouching, string _localeCode)
    {
        if (voiceChat && voiceChat.ttsVoice) voiceChat.ttsVoice.TTSSpeakNow(_message, crouching, _localeCode);
        if (WorldSpaceUIParent.instance) WorldSpaceUIParent.instance.TTS(this, _message, 4f);
    }
}

public class PlayerAvatarVisuals : MonoBehaviour
{
    public Transform headLookAtTransform;
}

public class PlayerVoiceChat : MonoBehaviour
{
    public TTSVoice ttsVoice;
    public AudioSource ttsAudioSource;
}

public class TTSVoice : MonoBehaviour
{
    /// <summary>
    /// Prints one line with the speaker's name instead of producing the spoken audio that the
    /// game's voice plays.
    /// </summary>
    public void TTSSpeakNow(string _text, bool _crouch, string _localeCode)
    {
        var player = GetComponentInParent<PlayerAvatar>();
        Console.WriteLine($"game tts {(player ? player.Name : name)}: {_text}");
    }
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public PlayerAvatar playerAvatar;
    private void Awake() => instance = this;
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public List<PlayerAvatar> PlayerList = new();
    private void Awake() => instance = this;
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    // Host: false in the lobby, shop or menus.
    public bool inLevel = true;
    private void Awake() => instance = this;
}

public class WorldSpaceUIParent : MonoBehaviour
{
    public static WorldSpaceUIParent instance;
    private void Awake() => instance = this;

    public void TTS(PlayerAvatar _player, string _text, float _time)
        => Console.WriteLine($"bubble {(_player ? _player.Name : "?")}: {_text}");
}

// The game's own name label over a teammate.
public class WorldSpaceUIPlayerName : MonoBehaviour
{
    public TextMeshProUGUI text;
    private PlayerAvatar playerAvatar;

    internal void Follow(PlayerAvatar avatar) => playerAvatar = avatar;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (text) text.color = Color.white;
    }
}

public static class SemiFunc
{
    public enum itemType { melee, gun_pistol, gun_shotgun, gun_assaultRifle, gun_rifle, gun_launcher, grenade, mine, healthPack, upgrade, upgrade_plus, orb, cart, pocket_cart }

    public static PlayerAvatar PlayerAvatarLocal() => PlayerController.instance ? PlayerController.instance.playerAvatar : null;
    public static List<PlayerAvatar> PlayerGetList() => GameDirector.instance ? GameDirector.instance.PlayerList : new List<PlayerAvatar>();
    public static bool RunIsLevel() => RunManager.instance && RunManager.instance.inLevel;
    public static bool IsMasterClientOrSingleplayer() => PhotonNetwork.IsMasterClient;
    public static bool MasterOnlyRPC(PhotonMessageInfo _info) => true;
    public static bool NoTextInputsActive() => !(InputManager.instance && InputManager.instance.textInputActive);
    // Reads the manager's key state itself; KeyDown is the scripts' own path.
    public static bool InputDown(InputKey key) => InputManager.instance.Down(key);
    public static float InputScrollY() => InputManager.instance.GetScrollY();
}
