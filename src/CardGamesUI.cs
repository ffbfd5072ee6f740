/*
 * Draws the card-game menu with Unity's immediate-mode GUI. Toggle flips Open, and the plugin's
 * behaviour calls Draw from OnGUI, which does nothing while the menu is closed. Draw lazily builds
 * the styles, paints the panel, then draws one of two tab bodies chosen by _tab. Each body shows
 * status read from DouDiZhuTool or LiarBarTool, stores player counts in their config entries, and
 * forwards button presses to their start, end, host and request methods. The layout is absolute: a
 * running y is advanced by fixed steps after each row.
 */
using System;
using UnityEngine;

namespace CardGamesMod;

// 桌游菜单（F4）：斗地主 / 骗子酒馆 两个页签
internal static class CardGamesUI
{
    /// <summary>
    /// The panel is 560x560 and is centred on the screen only once, by Init, so it is not
    /// re-centred if the screen size changes later.
    /// </summary>
    private static Rect _rect = new Rect(0, 0, 560, 560);
    internal static bool Open;
    /// <summary>
    /// A value of 0 draws the Dou Dizhu body, and any other value draws Liar's Bar.
    /// </summary>
    private static int _tab;
    private static bool _inited;
    /// <summary>
    /// These styles stay null until Init runs, and Draw always calls Init before it uses them.
    /// </summary>
    private static GUIStyle _title = null!;
    private static GUIStyle _label = null!;
    private static GUIStyle _dim = null!;
    private static readonly Color PanelBg = new Color(0.070f, 0.125f, 0.255f, 0.97f);
    private static readonly Color PanelEdge = new Color(0.56f, 0.79f, 1f, 0.70f);
    private static readonly Color TextCol = new Color(0.855f, 0.914f, 1f);
    private static readonly Color BtnBlue = new Color(0.60f, 0.79f, 0.98f);
    private static readonly Color BtnOn = new Color(1f, 0.85f, 0.35f);

    /// <summary>
    /// The styles copy GUI.skin.label, and GUI.skin is only usable inside OnGUI, so they are built
    /// on the first Draw rather than in a static initializer.
    /// </summary>
    private static void Init()
    {
        if (_inited) return; _inited = true;
        _rect.x = (Screen.width - _rect.width) / 2f;
        _rect.y = (Screen.height - _rect.height) / 2f;
        _title = new GUIStyle(GUI.skin.label) { fontSize = 18, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
        _label = new GUIStyle(GUI.skin.label) { fontSize = 14 };
        _dim = new GUIStyle(GUI.skin.label) { fontSize = 12 };
    }

    internal static void Toggle()
    {
        Open = !Open;
        // MenuInput is switched in step with Open, so every open is matched by an On call and
        // every close by an Off call.
        if (Open) MenuInput.On(); else MenuInput.Off();
    }

    internal static void Draw()
    {
        if (!Open) return;
        try
        {
            Init(); TexProbe.DrawOnce();
            // The previous content colour is restored on the normal path and before the early
            // return from the close button, so other GUI code is not tinted.
            Color prevC = GUI.contentColor; GUI.contentColor = TextCol;
            DrawGlass(_rect);
            // With pad 16 the content starts at x0 = _rect.x + 16 and is w = 560 - 32 = 528 wide.
            float pad = 16f, x0 = _rect.x + pad, w = _rect.width - pad * 2;
            float y = _rect.y + 12f;
            GUI.Label(new Rect(x0, y, w - 120, 26), I18n.T("桌游", "Card Games"), _title);
            if (Btn(new Rect(_rect.xMax - 110, _rect.y + 8, 46, 24), I18n.ButtonLabel)) I18n.Toggle();
            // Closing returns at once, so the tabs and body are not drawn in the frame where the
            // menu closes.
            if (Btn(new Rect(_rect.xMax - 58, _rect.y + 8, 34, 24), "×")) { Toggle(); GUI.contentColor = prevC; return; }
            y += 32;

            // 页签
            if (TabBtn(new Rect(x0, y, w / 2 - 4, 30), I18n.T("斗地主", "Dou Dizhu"), 0)) _tab = 0;
            // Each tab is w/2 - 4 = 260 wide, which leaves an 8-pixel gap between the two.
            if (TabBtn(new Rect(x0 + w / 2 + 4, y, w / 2 - 4, 30), I18n.T("骗子酒馆", "Liar's Bar"), 1)) _tab = 1;
            y += 40;

            if (_tab == 0) DrawDouDiZhu(x0, y, w);
            else DrawLiarBar(x0, y, w);

            GUI.contentColor = prevC;
        }
        catch (Exception e) { Log?.LogWarning("菜单绘制异常：" + e.GetBaseException().Message); }
    }

    private static BepInEx.Logging.ManualLogSource? Log => CardGamesPlugin.Log;

    private static void DrawDouDiZhu(float x, float y, float w)
    {
        GUI.Label(new Rect(x, y, w, 40), I18n.T("状态：", "Status: ") + DouDiZhuTool.Status, _label);
        y += 46;
        GUI.Label(new Rect(x, y, w, 20), I18n.T("人数(3/4)：", "Players (3/4): ") + DouDiZhuTool.PlayerCount, _dim);
        y += 22;
        if (Btn(new Rect(x, y, w / 2 - 4, 30), "3 " + I18n.T("人", "players"))) DouDiZhuTool.PlayersEntry.Value = 3;
        if (Btn(new Rect(x + w / 2 + 4, y, w / 2 - 4, 30), "4 " + I18n.T("人", "players"))) DouDiZhuTool.PlayersEntry.Value = 4;
        y += 38;
        if (Btn(new Rect(x, y, w, 34), I18n.T("发牌 / 开始", "Deal / Start")))
        {
            DouDiZhuTool.StartGame();
        }
        y += 40;
        // While robbing, Skip takes this row and End moves down 36, and so do the rows after it.
        if (DouDiZhuTool.IsRobbing && Btn(new Rect(x, y, w, 30), I18n.T("跳过抢地主", "Skip robbing"))) DouDiZhuTool.SkipRob();
        if (Btn(new Rect(x, y + (DouDiZhuTool.IsRobbing ? 36 : 0), w, 30), I18n.T("结束", "End"))) DouDiZhuTool.EndGame();
        // Here y advances by 46 normally, or by 82 while robbing, to clear the extra Skip row.
        y += 46 + (DouDiZhuTool.IsRobbing ? 36 : 0);
        if (Btn(new Rect(x, y, w, 32), I18n.T("我来主持(客户端改字) - 当前:", "I host (client text) - now: ") + DouDiZhuTool.ClientHost)) DouDiZhuTool.ToggleClientHost();
        y += 40;
        GUI.Label(new Rect(x, y, w, 20), I18n.T("聊天：申请斗地主 / 叫地主 / 不叫 / 抢地主 / 出牌", "Chat: apply / bid / pass / rob / play cards"), _dim);
        y += 20;
        // The Accept and Deny buttons appear only while the tool reports a pending request.
        if (DouDiZhuTool.HasPending)
        {
            if (Btn(new Rect(x, y, w / 2 - 4, 30), I18n.T("同意", "Accept"))) DouDiZhuTool.ApproveRequest();
            if (Btn(new Rect(x + w / 2 + 4, y, w / 2 - 4, 30), I18n.T("拒绝", "Deny"))) DouDiZhuTool.DenyRequest();
        }
    }

    private static void DrawLiarBar(float x, float y, float w)
    {
        GUI.Label(new Rect(x, y, w, 40), I18n.T("状态：", "Status: ") + LiarBarTool.Status, _label);
        y += 46;
        GUI.Label(new Rect(x, y, w, 20), I18n.T("人数(2-4)：", "Players (2-4): ") + LiarBarTool.PlayerCount, _dim);
        y += 22;
        // The buttons for 2, 3 and 4 players sit at x, x + w/3 and x + 2w/3, each w/3 - 4 wide.
        // With w = 528 the 4-player button starts 352 pixels in and is 172 wide.
        for (int n = 2; n <= 4; n++)
        {
            if (Btn(new Rect(x + (n - 2) * (w / 3), y, w / 3 - 4, 30), n.ToString())) LiarBarTool.PlayersEntry.Value = n;
        }
        y += 38;
        if (Btn(new Rect(x, y, w, 34), I18n.T("发牌 / 开始", "Deal / Start"))) LiarBarTool.StartGame();
        y += 40;
        if (Btn(new Rect(x, y, w, 30), I18n.T("结束", "End"))) LiarBarTool.EndGame();
        y += 40;
        if (Btn(new Rect(x, y, w, 32), I18n.T("我来主持(客户端改字) - 当前:", "I host (client text) - now: ") + LiarBarTool.ClientHost)) LiarBarTool.ToggleClientHost();
        y += 40;
        GUI.Label(new Rect(x, y, w, 20), I18n.T("聊天：出牌 / 质疑 / 过", "Chat: play / challenge / pass"), _dim);
    }

    // ====== 通用 =====
    private static bool TabBtn(Rect r, string s, int idx)
    {
        Color c = GUI.backgroundColor;
        GUI.backgroundColor = _tab == idx ? BtnOn : BtnBlue;
        bool b = GUI.Button(r, s);
        GUI.backgroundColor = c;
        return b;
    }
    /// <summary>
    /// Same as TabBtn, but always tinted BtnBlue, with the previous background colour restored.
    /// </summary>
    private static bool Btn(Rect r, string s) { var c = GUI.backgroundColor; GUI.backgroundColor = BtnBlue; bool b = GUI.Button(r, s); GUI.backgroundColor = c; return b; }

    private static void DrawGlass(Rect r)
    {
        // Two translucent black rounded rectangles, offset downward by 7 and 3 pixels, form a soft
        // shadow behind the panel.
        TexProbe.Round(new Rect(r.x + 2, r.y + 7, r.width, r.height), new Color(0, 0, 0, 0.30f), 25);
        TexProbe.Round(new Rect(r.x + 1, r.y + 3, r.width, r.height), new Color(0, 0, 0, 0.20f), 23);
        Rect inner = new Rect(r.x + 1.5f, r.y + 1.5f, r.width - 3, r.height - 3);
        // The edge colour fills the full rect, and the background is then drawn over the
        // 1.5-pixel-inset inner rect, so only a thin border of PanelEdge remains visible.
        TexProbe.Round(r, PanelEdge, 22);
        TexProbe.Round(inner, PanelBg, 20);
        // A faint white band 30 pixels tall across the top of the inner rect adds a highlight.
        TexProbe.Fill(new Rect(inner.x + 12, inner.y + 2, inner.width - 24, 30), new Color(0.86f, 0.95f, 1f, 0.05f));
    }
}
