// Stand-in for the game's own types: players and their networking, held props, the signs written on with
// text, the text chat and the player's camera. The host example spawns them and plays the game's part.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class PlayerCharacter : MonoBehaviour
{
    public static Il2CppSystem.Collections.Generic.List<PlayerCharacter> allPlayerCharacters = new Il2CppSystem.Collections.Generic.List<PlayerCharacter>();
    public PlayerNetworking playerNetworking;
    public PlayerHands hands = new PlayerHands();
}

public class PlayerHands
{
    public Prop heldProp;
}

public class PlayerNetworking : MonoBehaviour
{
    private static uint _nextNetId;
    public uint netId = ++_nextNetId;
    public bool isLocalPlayer;
    public PlayerCharacter playerCharacter;
    /// <summary>The synced player name; Networkusername is its synced property.</summary>
    public string username;
    public string Networkusername => username;

    /// <summary>Sends a line to the text chat; the game's chat hands it to every TextChatSource.</summary>
    public void CmdSendTextChatMessage(string message)
    {
        foreach (TextChatSource chat in FindObjectsOfType<TextChatSource>())
            chat.AddMessage(new TextChatMessage { message = message, sendingPlayer = playerCharacter });
    }
}

public class Prop : MonoBehaviour
{
    public PlayerCharacter exclusiveHolder;
}

/// <summary>The sign's text input: both the server's set and the client's command set the synced text.</summary>
public class PeckEffectTextInput : MonoBehaviour
{
    public string NetworknetworkedText { get; private set; } = "";
    public void ServerSetText(string text, string author) => NetworknetworkedText = text;
    public void CmdSendNewText(string text, string author) => NetworknetworkedText = text;
}

public class TextChatMessage
{
    public string message;
    public PlayerCharacter sendingPlayer;
}

public class TextChatSource : MonoBehaviour
{
    public readonly List<TextChatMessage> messages = new List<TextChatMessage>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddMessage(TextChatMessage message) => messages.Add(message);
}

public class PlayerCameraReferences : MonoBehaviour
{
    public Camera playerCamera;
}
