// The Dou Dizhu rules the jobs rest on, each through chat as the players play: patterns, what beats what, the card
// parser, the deal's conditions and landlord modes, bidding and robbing, and the pass rules.
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace CardGamesMod.Tests;

/// <summary>
/// Each test builds a table with Fresh, plays seats 1 to 3 (Alice, Bob, Carol) through Say and
/// Click, and checks the status, history, hands and signs.
/// </summary>
public sealed class DouDizhuRuleTests : Table
{
    public DouDizhuRuleTests(Game game) : base(game) { }

    private static string Status => DouDiZhuTool.Status;

    /// <summary>Alice leads <paramref name="play"/>, then Bob and Carol pass, so the lead comes back to her.</summary>
    private void Lead(string play)
    {
        // Alice must hold the lead here; the two passes hand it back only if the turn then runs to
        // Bob and Carol.
        Say(1, play);
        Say(2, "过");
        Say(3, "过");
    }

    [Fact]
    public void Every_pattern_is_judged_and_a_wrong_one_refused()
    {
        // Each picker makes a play of the named pattern from Alice's hand, or gives null when the
        // hand cannot; the name is the label the status prints after the cards.
        var cases = new (string name, Func<List<string>, List<string>> pick)[]
        {
            ("单张", h => h.Take(1).ToList()),
            ("对子", h => Chain(h, 2, 1)),
            ("三张", h => Chain(h, 3, 1)),
            ("三带一", h => Wings(h, Chain(h, 3, 1), 1, 1)),
            ("三带二", h => Wings(h, Chain(h, 3, 1), 1, 2)),
            ("顺子", h => Chain(h, 1, 6)),
            ("连对", h => Chain(h, 2, 3)),
            ("飞机", h => Chain(h, 3, 2)),
            ("飞机带单", h => Wings(h, Chain(h, 3, 2), 2, 1)),
            ("飞机带对", h => Wings(h, Chain(h, 3, 2), 2, 2)),
            ("四带二", h => Wings(h, Chain(h, 4, 1), 2, 1)),
            ("四带两对", h => Wings(h, Chain(h, 4, 1), 2, 2)),
            ("炸弹", h => Chain(h, 4, 1)),
        };
        Fresh();
        foreach (var (name, pick) in cases)
        {
            List<string> play = null;
            // The lambda keeps the picked play, so play holds the cards of the deal that could
            // make the pattern.
            DealUntil(() => (play = pick(Hand(1))) != null);
            Say(1, Cards(play));
            // Alice leads after every deal, so each case checks recognition only, never beating.
            Assert.Equal("Alice 出 " + Cards(play) + "（" + name + "）；轮到 Bob", Status);
        }
        DealUntil(() => Hand(1).Contains("大王") && Hand(1).Contains("小王"));
        Say(1, "王炸");
        Assert.Equal("Alice 出 小王 大王（王炸）；轮到 Bob", Status);

        Click("发牌");
        List<string> hand = Hand(1);
        // The first card whose Value differs from hand[0]'s, making a two-card play that fits no
        // pattern.
        string wrong = hand[0] + " " + hand.First(c => Value(c) != Value(hand[0]));
        Say(1, wrong);
        Assert.Equal("不是合法牌型：" + wrong, Status);
        Assert.Equal(hand, Hand(1));
    }

    [Fact]
    public void A_play_must_match_kind_and_length_and_be_higher_bombs_and_the_rocket_aside()
    {
        Fresh();
        string low = null, mid = null, high = null;
        // A single of Alice's that Bob can both fail and succeed against, e.g. Alice's 8 with Bob
        // holding a 5 and a K.
        DealUntil(() => (mid = Hand(1).FirstOrDefault(m => Hand(2).Any(c => Value(c) < Value(m)) && Hand(2).Any(c => Value(c) > Value(m)))) != null);
        low = Hand(2).First(c => Value(c) < Value(mid));
        high = Hand(2).Last(c => Value(c) > Value(mid));
        Say(1, mid);
        Say(2, low);
        Assert.Equal("压不过上一手 " + mid + "（单张）（单张）", Status);
        Say(2, high);
        Assert.StartsWith("Bob 出 " + high, Status);

        // Bob needs a four of a kind and Carol both jokers: the bomb beats the pair, the rocket
        // beats the bomb, and nothing beats the rocket.
        DealUntil(() => Chain(Hand(2), 4, 1) != null && Hand(3).Contains("小王") && Hand(3).Contains("大王"));
        string pair = Cards(Chain(Hand(1), 2, 1));
        Say(1, pair);
        Say(2, Hand(2)[0]);
        Assert.StartsWith("压不过上一手 " + pair + "（对子）", Status);
        Say(2, Cards(Chain(Hand(2), 4, 1)));
        Assert.EndsWith("（炸弹）；轮到 Carol", Status);
        Say(3, "大王 小王");
        Assert.Equal("Carol 出 大王 小王（王炸）；轮到 Alice", Status);
        Say(1, Hand(1)[0]);
        Assert.StartsWith("压不过上一手 大王 小王（王炸）", Status);

        List<string> five = null, six = null;
        // Bob's six-card straight is chosen with Value(five[0]) as Chain's extra argument; six
        // cards are refused for length, and their first five then beat Alice's five.
        DealUntil(() => (five = Chain(Hand(1), 1, 5)) != null && (six = Chain(Hand(2), 1, 6, Value(five[0]))) != null);
        Say(1, Cards(five));
        Say(2, Cards(six));
        Assert.StartsWith("压不过上一手", Status);
        Say(2, Cards(six.Take(5)));
        Assert.StartsWith("Bob 出 " + Cards(six.Take(5)) + "（顺子）", Status);
    }

    [Fact]
    public void The_parser_reads_ranks_10_suits_jokers_and_reports_its_errors()
    {
        Fresh();
        string ten = null, heart = null, spade = null, pair = null, missing = null;
        DealUntil(() =>
        {
            var rest = Hand(1);
            missing = Ranks.FirstOrDefault(r => rest.All(c => !c.StartsWith(r)));
            ten = rest.FirstOrDefault(c => c.StartsWith("10"));
            // Each pick leaves rest, so the heart, the spade and the pair never reuse the ten or
            // each other.
            rest.Remove(ten);
            heart = rest.LastOrDefault(c => c.EndsWith("♥"));
            rest.Remove(heart);
            spade = rest.LastOrDefault(c => c.EndsWith("♠"));
            rest.Remove(spade);
            pair = Cards(Chain(rest, 2, 1));
            return missing != null && ten != null && heart != null && spade != null && pair != null && rest.Contains("小王") && rest.Contains("大王");
        });
        // A space in the cards means the pair; otherwise the play is a single.
        string Played(string cards) => "Alice 出了 " + cards + "（" + (cards.Contains(' ') ? "对子" : "单张") + "）";

        Lead("10");
        Assert.Contains(Played(ten), DouDiZhuTool.History);
        // A suit word after the rank picks that suit, e.g. 7♥ is typed as 7红桃.
        Lead(heart.TrimEnd('♥') + "红桃");
        Assert.Contains(Played(heart), DouDiZhuTool.History);
        Lead(spade.TrimEnd('♠') + "黑桃");
        Assert.Contains(Played(spade), DouDiZhuTool.History);
        // The pair is typed as its ranks run together without suits, e.g. 9♣ 9♦ as 99.
        Lead(string.Concat(pair.Split(' ').Select(c => c.Substring(0, c.Length - 1))));
        Assert.Contains(Played(pair), DouDiZhuTool.History);
        Lead("小王");
        Assert.Contains(Played("小王"), DouDiZhuTool.History);
        Say(1, "王炸");
        Assert.Equal("手里没有 小王", Status);
        Lead("大王");
        Assert.Contains(Played("大王"), DouDiZhuTool.History);

        Say(1, missing);
        Assert.Equal("手里没有足够的 " + missing, Status);
        string other = Hand(2)[0];
        Say(1, other);
        Assert.Equal("Alice 手里没有 " + other, Status);
        Say(1, "x3");
        Assert.Equal("看不懂「x3」里的 x", Status);
        // The x3 error is still shown, so hello is not reported as a bad play.
        Say(1, "hello");
        Assert.Equal("看不懂「x3」里的 x", Status);
        Assert.Contains("【到你了】", Sign(1));
    }

    [Fact]
    public void A_deal_needs_a_host_no_Liars_Bar_and_enough_holders_and_picks_the_landlord_by_mode()
    {
        Fresh(new[] { "Alice", "Bob" });
        Click("发牌");
        Assert.Equal("需要 3 人各拿一块指示牌（当前 2 人拿着）", Status);
        Fresh(client: true);
        Click("发牌");
        Assert.StartsWith("斗地主需要房主发起", Status);
        // Dealing on the Liar's Bar tab starts that game, which then blocks a Dou Dizhu deal.
        Fresh(tab: 1);
        Click("发牌");
        Tab(0);
        Click("发牌");
        Assert.StartsWith("骗子酒馆还在进行", Status);

        Fresh(mode: 1);
        var landlords = new List<int>();
        for (int i = 0; i < 4; i++)
        {
            Click("发牌");
            landlords.Add(Enumerable.Range(1, 3).Single(p => Sign(p).StartsWith("地主 ")));
        }
        // Mode 1 rotates: each landlord follows the previous seat, e.g. 3 % 3 + 1 = 1 after seat
        // 3.
        Assert.All(landlords.Zip(landlords.Skip(1)), t => Assert.Equal(t.First % 3 + 1, t.Second));

        Fresh(mode: 2);
        var seen = new HashSet<int>();
        for (int seed = 1; seed <= 30; seed++)
        {
            // Seeding before each deal makes the 30 landlords repeatable; together they must cover
            // all three seats.
            UnityEngine.Random.InitState(seed);
            Click("发牌");
            seen.Add(Enumerable.Range(1, 3).Single(p => Sign(p).StartsWith("地主 ")));
        }
        Assert.Equal(new[] { 1, 2, 3 }, seen.OrderBy(p => p));
    }

    [Fact]
    public void Nobody_bidding_redeals_once_then_makes_the_host_landlord()
    {
        Fresh(mode: 3);
        Click("发牌");
        List<string> first = Hand(1);
        // Bob bids out of turn, and this is ignored: Alice is still asked first.
        Say(2, "叫地主");
        Assert.Contains("【到你了】叫地主？", Sign(1));
        foreach (int p in new[] { 1, 2, 3 }) Say(p, "不叫");
        Assert.Equal("全不叫，已自动重发一次；轮到 Alice 叫地主", Status);
        Assert.NotEqual(first, Hand(1));
        // After the single redeal, a second round of refusals makes the host landlord, holding 17
        // + 3 = 20 cards.
        foreach (int p in new[] { 1, 2, 3 }) Say(p, "过");
        Assert.Equal("重发后仍没人叫地主，默认 Alice 当地主；开始出牌", Status);
        Assert.Equal(20, Hand(1).Count);
    }

    [Fact]
    public void Everybody_bidding_makes_the_first_caller_landlord()
    {
        Fresh(mode: 3);
        Click("发牌");
        Say(1, "叫");
        Say(2, "1");
        Say(3, "要");
        Assert.Equal("全员叫地主，第一位 Alice 当地主；开始出牌", Status);
        Assert.Equal(20, Hand(1).Count);
    }

    [Fact]
    public void Robbing_is_for_non_bidders_and_settles_on_Skip_or_time_out()
    {
        Fresh(mode: 3);
        Click("发牌");
        Say(1, "不叫");
        Say(2, "叫地主");
        Say(3, "不叫");
        // Bob has already bid, so his rob is refused while the window stays open.
        Say(2, "抢地主");
        Assert.True(DouDiZhuTool.IsRobbing);
        Assert.Contains("已叫过地主，不能抢", Sign(2));
        W.Frame();
        var buttons = UnityEngine.GUI.Drawn.Where(d => d.Kind == "button").ToList();
        // Two rectangles overlap when each starts before the other ends on both axes; no two drawn
        // buttons may overlap.
        Assert.DoesNotContain(buttons, a => buttons.Any(b => a != b && a.Rect.x < b.Rect.xMax && b.Rect.x < a.Rect.xMax && a.Rect.y < b.Rect.yMax && b.Rect.y < a.Rect.yMax));
        Click("跳过抢地主");
        Assert.StartsWith("抢地主结束，地主=Bob；轮到 Bob 出牌", Status);
        W.Frame();
        Assert.Equal(new[] { 490f, 536f }, UnityEngine.GUI.Drawn.Where(d => d.Text == "结束" || d.Text.StartsWith("我来主持")).Select(d => d.Rect.y));

        Click("发牌");
        Say(1, "不叫");
        Say(2, "不叫");
        Say(3, "叫地主");
        // After 14 of the 15 seconds one is left, and the next frame closes the window with Carol,
        // the only bidder, as landlord.
        W.Run("wait 14");
        Assert.StartsWith("抢地主：1 秒内", Status);
        W.Frame();
        Assert.StartsWith("抢地主结束，地主=Carol", Status);
        Assert.Equal(20, Hand(3).Count);
    }

    [Fact]
    public void The_leader_cannot_pass_and_when_all_others_pass_the_lead_is_free()
    {
        Fresh();
        // A pair must remain after Hand(1)[0] is played as a single, hence the second Chain over
        // the hand without its first card.
        DealUntil(() => Chain(Hand(1), 2, 1) != null && Chain(Hand(1).Skip(1).ToList(), 2, 1) != null);
        Say(1, "过");
        Assert.Equal("Alice 是本轮先手，不能过", Status);
        string single = Hand(1)[0];
        Say(1, single);
        Say(3, "过");
        Assert.EndsWith("轮到 Bob", Status);
        Say(2, "pass");
        Assert.Equal("Bob 过，轮到 Carol（要压 " + single + "（单张））", Status);
        // 不要 and pass work like 过; once both others pass, Alice leads anew and still cannot pass.
        Say(3, "不要");
        Assert.Equal("其他人全过，轮到 Alice 重新出牌", Status);
        Say(1, "过");
        Assert.Equal("Alice 是本轮先手，不能过", Status);
        string pair = Cards(Chain(Hand(1), 2, 1));
        Say(1, pair);
        Assert.StartsWith("Alice 出 " + pair + "（对子）", Status);
    }
}
