/*
 * Plugin entry point. Load sets up the logger, the language setting, the textures, the menu key,
 * both game tools and a Harmony prefix on chat AddMessage. It then registers and spawns a
 * persistent behaviour that drives the key toggle, the tools' per-frame ticks and the menu GUI.
 * The chat prefix passes each visible message to both tools and drops an identical sender-and-text
 * pair repeated within 0.3 seconds.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace CardGamesMod;

// 桌游聊天补丁（独立mod，只读可见文字）
[HarmonyPatch(typeof(TextChatSource), "AddMessage")]
internal static class CardGamesChatPatch
{
    /// <summary>
    /// These hold the last forwarded sender-and-text key and its unscaled time, which the prefix
    /// uses to drop duplicates.
    /// </summary>
    private static string? _last;
    private static float _lastAt;

    /// <summary>
    /// Every exception is swallowed so the original AddMessage always runs. Each tool call has its
    /// own try, so a failure in one tool still lets the other see the message.
    /// </summary>
    private static void Prefix(TextChatMessage message)
    {
        try
        {
            string? text = null; PlayerCharacter? sender = null;
            try { text = message.message; sender = message.sendingPlayer; } catch { }
            if (string.IsNullOrEmpty(text)) return;
            // A null sender uses "0". For example, if one player's "pass" arrives twice within 0.2
            // seconds, the second copy is ignored, but a copy arriving after 0.3 seconds is
            // forwarded again.
            string key = (sender != null ? sender.GetInstanceID().ToString() : "0") + "|" + text;
            if (key == _last && Time.unscaledTime - _lastAt < 0.3f) return;
            _last = key; _lastAt = Time.unscaledTime;
            try { DouDiZhuTool.OnChat(sender, text); } catch { }
            try { LiarBarTool.OnChat(sender, text); } catch { }
        }
        catch { }
    }
}

[BepInPlugin("britetor.bigwalk.cardgames", "BigWalkCardGames", "1.0.1")]
public sealed class CardGamesPlugin : BasePlugin
{
    internal static ManualLogSource Log = null!;
    internal static ConfigEntry<KeyCode> MenuKey = null!;

    public override void Load()
    {
        Log = base.Log;
        Log.LogInfo("独立桌游mod 加载中 v1.0.1（斗地主+骗子酒馆，菜单防穿透，未动原mod）");
        I18n.Init(Config);
        TexProbe.Create();
        MenuKey = Config.Bind("按键", "打开菜单", KeyCode.F4, "打开/关闭桌游菜单（默认 F4）");
        // DouDiZhuTool receives a delegate rather than a player, so the local player is looked up
        // each time the tool asks for it.
        DouDiZhuTool.Install(Log, Config, () => FindLocal());
        LiarBarTool.Install(Log, Config);
        try
        {
            // The patch uses its own Harmony id. If patching fails it is only logged, and the rest
            // of Load still runs.
            new Harmony("britetor.bigwalk.cardgames.chat").PatchAll(typeof(CardGamesChatPatch));
            Log.LogInfo("[桌游] 聊天补丁安装成功");
        }
        catch (Exception e) { Log.LogWarning("[桌游] 聊天补丁安装失败：" + e.GetBaseException().Message); }
        // The managed type must be registered with IL2CPP before AddComponent can attach it.
        ClassInjector.RegisterTypeInIl2Cpp<CardGamesBehaviour>();
        var go = new GameObject("BigWalkCardGames");
        UnityEngine.Object.DontDestroyOnLoad(go);
        go.AddComponent<CardGamesBehaviour>();
        Log.LogInfo("独立桌游mod 加载完成：" + MenuKey.Value + "=菜单（斗地主/骗子酒馆）");
    }

    /// <summary>
    /// Returns the first entry in allPlayerCharacters whose networking reports isLocalPlayer. It
    /// returns null if the list is null, no entry matches, or the lookup throws.
    /// </summary>
    private static PlayerCharacter? FindLocal()
    {
        try
        {
            Il2CppSystem.Collections.Generic.List<PlayerCharacter> all = PlayerCharacter.allPlayerCharacters;
            if (all == null) return null;
            for (int i = 0; i < all.Count; i++)
            {
                PlayerCharacter pc = all[i];
                if (pc == null) continue;
                if (pc.playerNetworking != null && pc.playerNetworking.isLocalPlayer) return pc;
            }
        }
        catch { }
        return null;
    }

    public sealed class CardGamesBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Il2CppInterop uses the IntPtr constructor to wrap an existing native instance. The
        /// parameterless one lets AddComponent create a new instance.
        /// </summary>
        public CardGamesBehaviour(IntPtr ptr) : base(ptr) { }
        public CardGamesBehaviour() : base(ClassInjector.DerivedConstructorPointer<CardGamesBehaviour>()) =>
            ClassInjector.DerivedConstructorBody(this);

        private void Update()
        {
            try
            {
                // MenuKey.Value is read every frame, so a rebound key takes effect without a
                // restart.
                if (UnityEngine.Input.GetKeyDown(MenuKey.Value)) CardGamesUI.Toggle();
                DouDiZhuTool.Tick();
                LiarBarTool.Tick();
            }
            catch (Exception e) { Log.LogWarning("Update异常：" + e.GetBaseException().Message); }
        }

        private void LateUpdate()
        {
            try
            {
                DouDiZhuTool.TickLate();
                DouDiZhuTool.TickClientResult();
            }
            catch { }
        }

        /// <summary>
        /// Unity can call OnGUI several times per frame, once per GUI event, so Draw runs for each
        /// of them.
        /// </summary>
        private void OnGUI() => CardGamesUI.Draw();
    }
}
