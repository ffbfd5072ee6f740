// One short test for each job of shared/JOBS.md, through the plug-in as the loader and the game join it.
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace CardGamesMod.Tests;

/// <summary>
/// One test per job; each starts its table with Fresh, except J01, which first reads what loading
/// left behind.
/// </summary>
public sealed class JobTests : Table
{
    public JobTests(Game game) : base(game) { }

    [Fact]
    public void J01_Load_binds_the_config_patches_chat_and_keeps_the_behaviour_across_scenes()
    {
        // Each load step must appear in the log; Contains checks them one at a time, so their
        // order is not tested.
        string log = G.Log.ToString();
        foreach (string step in new[] { "独立桌游mod 加载中", "[斗地主] 已就绪", "[骗子酒馆] 已就绪", "[桌游] 聊天补丁安装成功", "独立桌游mod 加载完成：F4=菜单" })
            Assert.Contains(step, log);
        // Bind writes every setting into the config file at load, so each section and default can
        // be read back.
        string cfg = File.ReadAllText(G.ConfigPath);
        foreach (string entry in new[] { "[按键]", "打开菜单 = F4", "[界面/UI]", "English = false", "[斗地主]", "人数 = ", "地主方式 = ", "[骗子酒馆]" })
            Assert.Contains(entry, cfg);
        // The chat prefix on TextChatSource.AddMessage must be registered under the chat patch's
        // Harmony id.
        Assert.Contains(Harmony.GetPatchInfo(typeof(TextChatSource).GetMethod("AddMessage")).Prefixes, p => p.owner == "britetor.bigwalk.cardgames.chat");
        Fresh();
        // Exactly one behaviour is live after Fresh, so it was kept and not created a second time.
        Assert.Single(Object.FindObjectsOfType<CardGamesPlugin.CardGamesBehaviour>());
    }

    [Fact]
    public void J02_Menu_key_opens_the_glass_panel_and_blocks_clicks_until_it_closes()
    {
        Fresh();
        // The first press leaves nothing drawn and the second draws the panel, so the key toggles
        // it.
        W.Run("key F4");
        Assert.Empty(GUI.Drawn);
        W.Run("key F4");
        // The panel is drawn back to front as five fills, whose colours and corner radii are fixed
        // strings here.
        Assert.Equal(new[] { "RGBA(0.000, 0.000, 0.000, 0.300) radius 25", "RGBA(0.000, 0.000, 0.000, 0.200) radius 23", "RGBA(0.560, 0.790, 1.000, 0.700) radius 22",
            "RGBA(0.070, 0.125, 0.255, 0.970) radius 20", "RGBA(0.860, 0.950, 1.000, 0.050) radius 0" }, GUI.Drawn.Take(5).Where(d => d.Kind == "fill").Select(d => d.Text));
        // The next five draws are the title, the language button, the close button and the two
        // game tabs.
        Assert.Equal(new[] { "桌游", "EN", "×", "斗地主", "骗子酒馆" }, GUI.Drawn.Skip(5).Take(5).Select(d => d.Text));
        Assert.True(Cursor.visible);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        // While the panel is open the cursor is free and the EventSystem is off, so the game's UI
        // takes no clicks.
        Assert.False(EventSystem.current.enabled);
        Assert.Contains("[桌游] 面板贴图就绪", G.Log.ToString());
        Click("×");
        W.Frame();
        Assert.Empty(GUI.Drawn);
        Assert.False(Cursor.visible);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Assert.True(EventSystem.current.enabled);
    }

    [Fact]
    public void J03_Language_button_switches_menu_and_status_and_is_kept()
    {
        Fresh();
        Click("EN");
        W.Frame();
        Assert.True(Drawn("Card Games") && Drawn("Dou Dizhu") && Drawn("Liar's Bar") && Drawn("Status: ") && Drawn("中文"));
        // The language choice is saved in the config at once, and switching back writes false.
        Assert.Contains("English = true", File.ReadAllText(G.ConfigPath));
        Click("Deal");
        Assert.StartsWith("Dealt: 3 players, landlord=Alice", DouDiZhuTool.Status);
        Click("中文");
        W.Frame();
        Assert.True(Drawn("桌游") && Drawn("状态：") && !Drawn("Card Games"));
        Assert.Contains("English = false", File.ReadAllText(G.ConfigPath));
    }

    [Fact]
    public void J04_Each_chat_line_reaches_both_games_once_and_a_game_yields_to_the_other()
    {
        Fresh();
        Say(2, "申请斗地主");
        // Single proves that the patched chat line was handled once, not twice.
        Assert.Single(DouDiZhuTool.History, h => h == "Bob 申请斗地主");
        Click("拒绝");
        Tab(1);
        Click("发牌");
        Say(2, "申请斗地主");
        // While Liar's Bar runs, a Dou Dizhu join request is not queued, and the 1 goes to Liar's
        // Bar as a play.
        Assert.False(DouDiZhuTool.HasPending);
        Say(1, "1");
        Assert.Contains("Alice 扣着出了 1 张", LiarBarTool.Status);
    }

    [Fact]
    public void J05_Dou_Dizhu_player_count_buttons_set_the_config()
    {
        Fresh();
        Click("4 人");
        W.Frame();
        Assert.True(Drawn("人数(3/4)：4"));
        // The count is saved under its section as a description line and then the key, with a
        // blank line after the section header.
        Assert.Contains("[斗地主]\n\n## 3 或 4 人\n人数 = 4", File.ReadAllText(G.ConfigPath));
        Click("3 人");
    }

    [Fact]
    public void J06_Deal_gives_every_holder_a_hand_and_the_landlord_the_bottom_cards()
    {
        Fresh();
        Click("发牌");
        // The landlord gets 17 + 3 = 20 cards and the others 17 each, 54 distinct cards in all.
        Assert.Equal(new[] { 20, 17, 17 }, Enumerable.Range(1, 3).Select(p => Hand(p).Count));
        Assert.Equal(54, Enumerable.Range(1, 3).SelectMany(Hand).Distinct().Count());
        Assert.StartsWith("地主 ", Sign(1));
        Assert.Contains("\n【到你了】\n上一手:无（本轮先手）", Sign(1));
        Assert.StartsWith("农民 ", Sign(2));
        Assert.DoesNotContain("【到你了】", Sign(2));

        Fresh(new[] { "Alice", "Bob", "Carol", "Dan" }, players: 4);
        Click("发牌");
        // With four players it is 13 each plus 2 bottom cards to the landlord: 15 + 13 × 3 = 54.
        Assert.Equal(new[] { 15, 13, 13, 13 }, Enumerable.Range(1, 4).Select(p => Hand(p).Count));
        Assert.Equal(54, Enumerable.Range(1, 4).SelectMany(Hand).Distinct().Count());
    }

    [Fact]
    public void J07_Classic_bidding_opens_a_robbing_window_that_a_non_bidder_wins()
    {
        Fresh(mode: 3);
        Click("发牌");
        // Mode 3 asks Alice first; after her bid and two refusals, a 15-second robbing window
        // opens, and Bob, who did not bid, wins it.
        Assert.Contains("【到你了】叫地主？", Sign(1));
        Say(1, "叫地主");
        Say(2, "不叫");
        Say(3, "不叫");
        Assert.StartsWith("抢地主：15 秒内", DouDiZhuTool.Status);
        Assert.Contains("可抢地主", Sign(2));
        Say(2, "抢地主");
        Assert.StartsWith("抢地主成功：Bob 当地主", DouDiZhuTool.Status);
        Assert.Equal(20, Hand(2).Count);
        Assert.StartsWith("地主 ", Sign(2));
    }

    [Fact]
    public void J08_A_play_by_chat_is_judged_and_passes_the_turn()
    {
        Fresh();
        Click("发牌");
        string card = Hand(1)[0];
        Say(1, card);
        Assert.Equal("Alice 出 " + card + "（单张）；轮到 Bob", DouDiZhuTool.Status);
        Assert.Contains("【到你了】\n上一手:" + card + "（单张）", Sign(2));
        Assert.DoesNotContain(card, Sign(1).Split('\n')[0]);
    }

    [Fact]
    public void J09_Emptying_a_hand_writes_the_result_on_every_sign_and_stops_the_game()
    {
        Fresh();
        Click("发牌");
        foreach (string card in Hand(1))
        {
            // Alice always leads, so any single is accepted; both others pass after each card to
            // hand the lead back, until her hand is empty.
            Say(1, card);
            if (!DouDiZhuTool.IsRunning) break;
            Say(2, "过");
            Say(3, "过");
        }
        Assert.StartsWith("【胜利】地主胜！\n最后一手:", Sign(1));
        Assert.EndsWith("\n胜者:Alice 出完牌", Sign(1));
        Assert.StartsWith("【失败】农民失败 · 地主获胜", Sign(2));
        Assert.StartsWith("【失败】", Sign(3));
        Assert.StartsWith("地主胜！胜者:Alice；结果已同步所有人（胜方 1 人 / 败方 2 人）", DouDiZhuTool.Status);
        Assert.False(DouDiZhuTool.IsRunning);
    }

    [Fact]
    public void J10_End_blanks_the_signs_and_resets()
    {
        Fresh();
        Click("发牌");
        Click("结束");
        Assert.All(Enumerable.Range(1, 3), p => Assert.Equal("", Sign(p)));
        Assert.Equal("已结束", DouDiZhuTool.Status);
        Assert.False(DouDiZhuTool.IsRunning);
    }

    [Fact]
    public void J11_A_join_request_is_accepted_by_dealing_or_denied()
    {
        Fresh();
        // A join request shows Accept and Deny buttons; Accept deals Carol in as a farmer with 17
        // cards.
        Say(3, "申请斗地主");
        W.Frame();
        Assert.True(Drawn("同意") && Drawn("拒绝"));
        Assert.StartsWith("Carol 申请斗地主", DouDiZhuTool.Status);
        Click("同意");
        Assert.True(DouDiZhuTool.IsRunning);
        Assert.Equal(17, Hand(3).Count);
        Click("结束");
        Say(3, "申请 斗地主");
        Click("拒绝");
        W.Frame();
        Assert.False(DouDiZhuTool.IsRunning || Drawn("同意"));
        Assert.Equal("已忽略申请", DouDiZhuTool.Status);
    }

    [Fact]
    public void J12_Client_host_lets_a_client_run_a_game_and_stays_off_on_the_server()
    {
        Fresh();
        Click("我来主持");
        W.Frame();
        Assert.True(Drawn("当前:False"));
        Assert.Equal("你是房主，直接点「发牌」即可", DouDiZhuTool.Status);
        Fresh(client: true);
        Click("发牌");
        Assert.StartsWith("斗地主需要房主发起", DouDiZhuTool.Status);
        Click("我来主持");
        Click("发牌");
        Assert.StartsWith("已发牌：3 人", DouDiZhuTool.Status);
        Assert.StartsWith("地主 ", Sign(1));
        Click("结束");
        Click("我来主持");
        Tab(1);
        Click("我来主持");
        Click("发牌");
        Assert.StartsWith("骗子酒馆开局", LiarBarTool.Status);
    }

    [Fact]
    public void J13_A_client_reads_the_result_from_the_signs_its_own_first()
    {
        Fresh(client: true);
        // Two result texts are written straight onto held signs, Players[1]'s first.
        W.Players[1].hands.heldProp.GetComponent<PeckEffectTextInput>().ServerSetText("【胜利】农民胜！\n胜者:Bob 出完牌", "斗地主");
        W.Players[0].hands.heldProp.GetComponent<PeckEffectTextInput>().ServerSetText("【失败】地主失败 · 农民获胜\n胜者:Bob 出完牌", "斗地主");
        W.Frame();
        // The status takes Players[0]'s sign, with the own-sign note, over the one written first,
        // while the log keeps Players[1]'s text.
        Assert.Equal("【失败】地主失败 · 农民获胜（你手里的牌子）", DouDiZhuTool.Status);
        Assert.Contains("客户端收到结算：【胜利】农民胜！", G.Log.ToString());
    }

    [Fact]
    public void J14_The_held_sign_turns_upright_toward_the_view()
    {
        Fresh();
        W.Run("look 1 0.5 0");
        // Looking along (1, 0.5, 0), the sign's forward drops the vertical part and points back
        // toward the viewer: (-1, 0, 0).
        Assert.Equal("(-1.00, 0.00, 0.00)", W.Players[0].hands.heldProp.transform.forward.ToString());
        Assert.Contains("held sign faces (-1.00, 0.00, 0.00)", W.Run("signs"));
        W.Run("look 0 -1 0");
        // Looking straight down leaves no horizontal part, and the sign still stands upright,
        // facing (0, 0, -1).
        Assert.Equal("(0.00, 0.00, -1.00)", W.Players[0].hands.heldProp.transform.forward.ToString());
    }

    [Fact]
    public void J15_Names_come_from_the_game_and_are_cached()
    {
        Fresh(new[] { "", "Bob", "Carol" });
        Click("发牌");
        Assert.Contains("地主=Player", DouDiZhuTool.Status);
        W.Players[1].playerNetworking.username = "Robert";
        Say(1, Hand(1)[0]);
        // An empty name became Player; Bob's name was cached at the deal, so renaming him to
        // Robert leaves the status unchanged.
        Assert.EndsWith("；轮到 Bob", DouDiZhuTool.Status);
    }

    [Fact]
    public void J16_Liars_Bar_needs_enough_holders_then_deals_five_each_with_a_claim()
    {
        Fresh(tab: 1);
        Click("4");
        Click("发牌");
        // With the count set to 4 and only 3 signs held, Liar's Bar refuses to deal.
        Assert.Equal("需要 4 人各拿一块指示牌（当前 3 人拿着）", LiarBarTool.Status);
        Click("3");
        Click("发牌");
        Assert.All(Enumerable.Range(1, 3), p => Assert.Equal(5, Groups(p).Sum(g => g.count)));
        string claim = Claim(Sign(1));
        Assert.Contains(claim, new[] { "Q", "A", "K" });
        Assert.Equal("骗子酒馆开局：3 人，本轮指定 " + claim + "；轮到 Alice", LiarBarTool.Status);
        Assert.StartsWith("【骗子酒馆】★到你了\n", Sign(1));
        Assert.StartsWith("【骗子酒馆】Bob\n", Sign(2));
    }

    [Fact]
    public void J17_Liars_Bar_play_believe_and_doubt()
    {
        Fresh(tab: 1);
        Click("发牌");
        Say(1, "1");
        // Playing 1 leaves Alice 4 of her 5 cards and asks Bob to believe (x) or doubt (b).
        Assert.Equal(4, Groups(1).Sum(g => g.count));
        Assert.Contains("★轮到你表态", Sign(2));
        Assert.Contains("Alice 扣着出了 1 张\n信:x  不信:b", Sign(2));
        Say(2, "x");
        Assert.Equal("Bob 选择相信，轮到他出牌（本轮 " + Claim(Sign(1)) + "）", LiarBarTool.Status);
        Say(2, "1");
        Say(3, "b");
        Assert.StartsWith("开牌：", LiarBarTool.Status);
        Assert.StartsWith("【开牌】第 1 局\nBob 实际出的牌:", Sign(1));
        // Either the play was true and the doubter pulls the trigger, or it held a fake and the
        // liar does; the shot is a hit or an empty chamber out of 6.
        Assert.Matches("(全是真的 → Carol 质疑错|有假牌 → Bob 撒谎)，扣扳机\n(砰！中弹，出局|咔哒…空枪（第 1/6 发）)", Sign(1));

        // Believing into an empty hand passes the turn to the next holder; when all hands are empty a new round is dealt.
        DealUntil(() => Groups(1)[0].count >= 2);
        Say(1, "12");
        // k runs from 0 to 10 over seats (k + 1) % 3 + 1 = 2, 3, 1, ..., so Bob, Carol and Alice
        // take turns believing the last play and playing one card, ending with Carol.
        for (int k = 0; k < 11; k++) { Say((k + 1) % 3 + 1, "x"); Say((k + 1) % 3 + 1, "1"); }
        Say(1, "x");
        Assert.Equal("Alice 选择相信，轮到 Bob 出牌（本轮 " + Claim(Sign(2)) + "）", LiarBarTool.Status);
        Say(2, "1");
        Say(3, "x");
        Say(3, "1");
        Say(1, "x");
        // Bob opens round 2 holding a full 5 cards.
        Assert.StartsWith("【骗子酒馆】★到你了", Sign(2));
        Assert.Contains("第 2 局", Sign(2));
        Assert.Equal(5, Groups(2).Sum(g => g.count));
    }

    [Fact]
    public void J18_Liars_Bar_rounds_go_on_until_one_is_alive_and_End_blanks_the_signs()
    {
        Fresh(new[] { "Alice", "Bob" }, tab: 1, players: 2);
        Click("发牌");
        int starter = 1;
        while (LiarBarTool.IsRunning)
        {
            string claim = Claim(Sign(starter));
            Say(starter, "1");
            // Seat 3 - starter is the other of the two players, who calls 开 on the one-card play;
            // the wait gives the reveal time before the next round.
            Say(3 - starter, "开");
            W.Run("wait 8");
            if (!LiarBarTool.IsRunning) break;
            starter = 3 - starter;
            Assert.StartsWith("【骗子酒馆】★到你了", Sign(starter));
            // Each new round starts with the other player and a claim different from the last
            // round's.
            Assert.NotEqual(claim, Claim(Sign(starter)));
            Assert.Contains("局开始：指定 " + Claim(Sign(starter)), LiarBarTool.Status);
        }
        Assert.Matches("^骗子酒馆结束：胜者 (Alice|Bob)$", LiarBarTool.Status);
        string winner = LiarBarTool.Status.Split("胜者 ")[1];
        int w = winner == "Alice" ? 1 : 2;
        Assert.Equal("【骗子酒馆】\n" + winner + " 最后活着\n赢了!", Sign(w));
        Assert.StartsWith("【骗子酒馆】\n", Sign(3 - w));
        Assert.Contains("已出局\n中弹 1 次", Sign(3 - w));
        Click("结束");
        Assert.Equal("", Sign(1) + Sign(2));
    }
}
