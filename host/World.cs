// The host example's world: it plays the loader's part (constructs the plug-in and calls Load) and the game's
// and engine's part (players holding signs, the chat, the camera, frames, keys and clicks). Tests reuse it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using CardGamesMod;
using Mirror;
using UnityEngine;
using UnityEngine.EventSystems;

namespace CardGamesHost;

public sealed class World
{
    public readonly List<PlayerCharacter> Players = new List<PlayerCharacter>();
    public Camera Camera { get; private set; }

    /// <summary>The loader's part: construct the plug-in and call Load, as the loader does once.</summary>
    public void LoadPlugin() => new CardGamesPlugin().Load();

    /// <summary>A new scene: one player per name (the first is the local player), each holding a sign.
    /// This machine is the server unless <paramref name="client"/>.</summary>
    public void Spawn(IList<string> names, bool client = false)
    {
        UnityEngine.Object.LoadScene();
        Players.Clear();
        PlayerCharacter.allPlayerCharacters.Clear();
        NetworkServer.active = !client;
        new GameObject("EventSystem").AddComponent<EventSystem>();
        new GameObject("TextChat").AddComponent<TextChatSource>();
        Camera = new GameObject("PlayerCamera").AddComponent<Camera>();
        Cursor.visible = false;
        Cursor.lockState = CursorLockMode.Locked;
        for (int i = 0; i < names.Count; i++)
        {
            var body = new GameObject("PlayerCharacter-" + (i + 1));
            body.transform.position = new Vector3(i * 2f, 0, 0);
            PlayerCharacter pc = body.AddComponent<PlayerCharacter>();
            pc.playerNetworking = body.AddComponent<PlayerNetworking>();
            pc.playerNetworking.playerCharacter = pc;
            pc.playerNetworking.username = names[i];
            pc.playerNetworking.isLocalPlayer = i == 0;
            if (i == 0) body.AddComponent<PlayerCameraReferences>().playerCamera = Camera;
            var sign = new GameObject("SignProp(Clone)");
            sign.transform.position = body.transform.position + new Vector3(0, 1, 0.5f);
            Prop prop = sign.AddComponent<Prop>();
            sign.AddComponent<PeckEffectTextInput>();
            prop.exclusiveHolder = pc;
            pc.hands.heldProp = prop;
            PlayerCharacter.allPlayerCharacters.Add(pc);
            Players.Add(pc);
        }
    }

    public string SignText(int player) => Players[player - 1].hands.heldProp.GetComponent<PeckEffectTextInput>().NetworknetworkedText;

    /// <summary>Player <paramref name="player"/> (from 1) sends a chat line through the game's chat.</summary>
    public void Say(int player, string text) => Players[player - 1].playerNetworking.CmdSendTextChatMessage(text);

    /// <summary>One frame as the engine runs it: Update, LateUpdate, then OnGUI on every behaviour; then the clock
    /// moves on by one second. Returns a note when the click found no button.</summary>
    public string Frame()
    {
        GUI.Drawn.Clear();
        foreach (string callback in new[] { "Update", "LateUpdate", "OnGUI" })
            foreach (MonoBehaviour mb in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>())
            {
                MethodInfo m = mb.enabled ? mb.GetType().GetMethod(callback, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) : null;
                try { m?.Invoke(mb, null); }
                catch (TargetInvocationException e) { Console.WriteLine("[engine] " + callback + ": " + e.InnerException); }
            }
        string missed = GUI.Click != null ? "no button contains \"" + GUI.Click + "\"\n" : "";
        GUI.Click = null;
        Input.Pressed.Clear();
        Time.unscaledTime += 1f;
        return missed;
    }

    /// <summary>What the menu drew in the last frame, in order, and the cursor's state.</summary>
    public string Screen()
    {
        var sb = new StringBuilder();
        if (GUI.Drawn.Count == 0) sb.Append("(nothing drawn)\n");
        foreach (Drawing d in GUI.Drawn) sb.Append(d).Append('\n');
        EventSystem events = EventSystem.current;
        sb.Append("cursor: ").Append(Cursor.visible ? "visible" : "hidden").Append(", ").Append(Cursor.lockState)
          .Append("; event system: ").Append(events != null && events.enabled ? "on" : "off").Append('\n');
        return sb.ToString();
    }

    /// <summary>Each player's name and sign text, and which way the local player's held sign faces.</summary>
    public string Signs()
    {
        var sb = new StringBuilder();
        for (int i = 0; i < Players.Count; i++)
            sb.Append(i + 1).Append(' ').Append(Players[i].playerNetworking.username).Append(": ")
              .Append(SignText(i + 1).Replace("\n", " / ")).Append('\n');
        if (Players.Count > 0) sb.Append("held sign faces ").Append(Players[0].hands.heldProp.transform.forward).Append('\n');
        return sb.ToString();
    }

    /// <summary>Runs one command line of the host (see the README) and then its frame; returns what it prints.</summary>
    public string Run(string line)
    {
        line = line.Trim();
        if (line.Length == 0 || line.StartsWith("#")) return "";
        string[] words = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        string arg = words.Length > 1 ? words[1].Trim() : "";
        switch (words[0])
        {
            case "key":
                if (!Enum.TryParse(arg, true, out KeyCode key)) return "unknown key " + arg + "\n";
                Input.Pressed.Add(key);
                return Frame();
            case "click":
                GUI.Click = arg;
                return Frame();
            case "say":
                string[] said = arg.Split(' ', 2);
                if (!int.TryParse(said[0], out int n) || n < 1 || n > Players.Count || said.Length < 2) return "say N TEXT, N from 1 to " + Players.Count + "\n";
                Say(n, said[1]);
                return Frame();
            case "wait":
                if (!int.TryParse(arg, out int frames) || frames < 0) return "wait S, S a whole number\n";
                string notes = "";
                for (int i = 0; i < frames; i++) notes += Frame();
                return notes;
            case "screen":
                return Frame() + Screen();
            case "signs":
                return Frame() + Signs();
            case "look":
                float[] v = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(s => float.TryParse(s, out float f) ? f : float.NaN).ToArray();
                if (v.Length != 3 || v.Any(float.IsNaN)) return "look X Y Z\n";
                Camera.transform.rotation = Quaternion.LookRotation(new Vector3(v[0], v[1], v[2]), Vector3.up);
                return Frame();
            default:
                return "unknown command " + words[0] + " (key, click, say, wait, screen, signs, look)\n";
        }
    }
}
