// The Liar's Bar rules the jobs rest on, through chat as the players play: the play parser, believe and doubt,
// the reveal's truth, elimination; and the rules both games share: the chat patch's repeat filter, the count clamps.
using System.Linq;
using UnityEngine;
using Xunit;

namespace CardGamesMod.Tests;

/// <summary>
/// Each test drives the shared Table base through chat lines and clicks, then checks the status
/// line and each player's sign; players are numbered 1 to 3, and the deciding player after player p
/// is p % 3 + 1.
/// </summary>
public sealed class LiarsBarRuleTests : Table
{
    public LiarsBarRuleTests(Game game) : base(game) { }

    private static string Status => LiarBarTool.Status;

    /// <summary>
    /// Sums one kind across every group Groups returns, so a play can be checked to remove exactly
    /// the cards it named.
    /// </summary>
    private int Count(int player, string kind) => Groups(player).Where(g => g.kind == kind).Sum(g => g.count);

    [Fact]
    public void The_play_parser_reads_numbers_and_names_and_reports_its_errors()
    {
        Fresh(tab: 1);
        // Redeals until Alice has a kind with at most two cards, so asking for one more than she
        // holds stays inside the three-card cap, and until Carol has at least two of her first
        // kind for the later "1x2".
        DealUntil(() => Groups(1).Any(g => g.count <= 2) && Groups(3)[0].count >= 2);
        // "14" asks for four cards of kind 1, which is over the cap; the "9" after it cannot be
        // read as a play.
        Say(1, "14");
        Assert.Equal("一次最多出 3 张", Status);
        Say(1, "9");
        Assert.Equal("看不懂「9」；输「编号+张数」，如 22 = 第2种出2张", Status);
        var few = Groups(1).First(g => g.count <= 2);
        // A play code is the kind number followed by a count, e.g. kind 2 with two cards held
        // gives "23", one more than Alice has.
        Say(1, few.number + "" + (few.count + 1));
        Assert.Equal("Alice 手上只有 " + few.count + " 张 " + few.kind, Status);

        var first = Groups(1)[0];
        Say(1, "1");
        Assert.Equal("Alice 扣着出了 1 张，轮到 Bob 表态", Status);
        Assert.Equal(first.count - 1, Count(1, first.kind));
        Say(2, "信");
        var two = Groups(2).First(g => g.count >= 2);
        Say(2, two.number + "2");
        Assert.Equal(two.count - 2, Count(2, two.kind));
        Say(3, "y");
        first = Groups(3)[0];
        // Shows that a separator between number and count is accepted.
        Say(3, "1x2");
        Assert.Equal("Carol 扣着出了 2 张，轮到 Alice 表态", Status);
        Assert.Equal(first.count - 2, Count(3, first.kind));
        Say(1, "信他");
        var named = Groups(1).Last();
        // A kind name given in lower case still plays one card of that kind.
        Say(1, named.kind.ToLowerInvariant());
        Assert.Equal("Alice 扣着出了 1 张，轮到 Bob 表态", Status);
        Assert.Equal(named.count - 1, Count(1, named.kind));
    }

    [Fact]
    public void Only_the_deciders_believe_or_doubt_words_count()
    {
        Fresh(tab: 1);
        Click("发牌");
        // Carol is not the decider, and "maybe" and a play code are not verdict words, so Alice's
        // play stays pending and Bob is still asked for a verdict.
        Say(1, "1");
        Say(3, "x");
        Say(2, "maybe");
        Say(2, "2");
        Assert.Equal("Alice 扣着出了 1 张，轮到 Bob 表态", Status);
        Assert.Contains("★轮到你表态", Sign(2));
        Say(2, "信");
        Assert.StartsWith("【骗子酒馆】★到你了", Sign(2));
        Say(2, "1");
        Say(3, "质疑");
        // The reveal also appears on Alice's sign, not only the doubter's.
        Assert.StartsWith("【开牌】第 1 局\nBob 实际出的牌:", Sign(1));
    }

    [Fact]
    public void A_joker_counts_as_the_claim_and_the_wrong_side_pulls_the_trigger()
    {
        Fresh(tab: 1);
        // Needs a joker for the first play and a kind that is neither joker nor claim for the
        // later lie.
        DealUntil(() => Count(1, "小丑") > 0 && Groups(1).Any(g => g.kind != "小丑" && g.kind != Claim(Sign(1))));
        Say(1, "丑");
        Say(2, "不信");
        // A joker-only play counts as true, so the wrong doubter, Bob, pulls the trigger.
        Assert.Contains("Alice 实际出的牌:小丑\n全是真的 → Bob 质疑错，扣扳机\n", Sign(1));
        Assert.StartsWith("开牌：真牌；", Status);

        DealUntil(() => Groups(1).Any(g => g.kind != "小丑" && g.kind != Claim(Sign(1))));
        var lie = Groups(1).First(g => g.kind != "小丑" && g.kind != Claim(Sign(1)));
        Say(1, lie.number.ToString());
        Say(2, "n");
        Assert.Contains("Alice 实际出的牌:" + lie.kind + "\n有假牌 → Alice 撒谎，扣扳机\n", Sign(2));
        Assert.StartsWith("开牌：有假；", Status);
    }

    [Fact]
    public void A_shot_player_is_out_skipped_and_ignored_until_one_is_left()
    {
        Fresh(tab: 1);
        Click("发牌");
        int turn = 1, dead = 0;
        // Plays and doubts in turn until a sign shows someone is out, passing the turn to each
        // decider.
        while (dead == 0)
        {
            int decider = turn % 3 + 1;
            Say(turn, "1");
            Say(decider, "开");
            W.Run("wait 8");
            dead = Enumerable.Range(1, 3).FirstOrDefault(p => Sign(p).Contains("已中弹出局"));
            turn = decider;
        }
        string name = W.Players[dead - 1].playerNetworking.username;
        Assert.Equal("【骗子酒馆】\n" + name + " 已中弹出局\n（中弹 1 次）", Sign(dead));
        Assert.Contains("存活 2", Sign(dead % 3 + 1));
        int starter = Enumerable.Range(1, 3).Single(p => Sign(p).StartsWith("【骗子酒馆】★到你了"));
        Assert.NotEqual(dead, starter);
        // The dead player's play is ignored, so the starter's sign still shows their turn.
        Say(dead, "1");
        Assert.StartsWith("【骗子酒馆】★到你了", Sign(starter));
        Say(starter, "1");
        // The turn skips the dead player: starter 3 and dead 1 give 3 % 3 + 1 = 1, which is dead,
        // so next is 1 % 3 + 1 = 2.
        int next = starter % 3 + 1 == dead ? dead % 3 + 1 : starter % 3 + 1;
        Assert.Contains("★轮到你表态", Sign(next));
    }

    [Fact]
    public void The_chat_patch_drops_the_same_line_from_the_same_sender_within_a_third_of_a_second()
    {
        Fresh();
        // Only history lines added by this test are compared.
        int before = DouDiZhuTool.History.Count;
        float t0 = Time.unscaledTime;
        W.Say(2, "申请斗地主");
        W.Say(2, "申请斗地主");
        // Bob's repeat at t0 and the line at +0.2 are dropped; the line at +0.4 is kept, so the
        // window counts from the last kept line, and Carol's line is kept because she is a
        // different sender.
        Time.unscaledTime = t0 + 0.2f;
        W.Say(2, "申请斗地主");
        Time.unscaledTime = t0 + 0.4f;
        W.Say(2, "申请斗地主");
        W.Say(3, "申请斗地主");
        Time.unscaledTime = t0 + 1;
        Assert.Equal(new[] { "Bob 申请斗地主", "Bob 申请斗地主", "Carol 申请斗地主" }, DouDiZhuTool.History.Skip(before));
    }

    [Fact]
    public void Player_counts_out_of_range_are_clamped()
    {
        Fresh(tab: 1);
        // Dou Di Zhu clamps 7 down to 4 and Liar's Bar clamps 1 up to 2; after that, 1 becomes 3
        // and 9 becomes 4.
        DouDiZhuTool.PlayersEntry.Value = 7;
        LiarBarTool.PlayersEntry.Value = 1;
        W.Frame();
        Assert.True(Drawn("人数(2-4)：2"));
        Tab(0);
        Click("发牌");
        Assert.Equal("需要 4 人各拿一块指示牌（当前 3 人拿着）", DouDiZhuTool.Status);
        DouDiZhuTool.PlayersEntry.Value = 1;
        LiarBarTool.PlayersEntry.Value = 9;
        W.Frame();
        Assert.True(Drawn("人数(3/4)：3"));
        Tab(1);
        Click("发牌");
        Assert.Equal("需要 4 人各拿一块指示牌（当前 3 人拿着）", Status);
        Click("3");
    }
}
