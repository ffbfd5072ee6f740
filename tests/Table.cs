// The plug-in is loaded once on the host example's world; each test starts from a new scene and ended games.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CardGamesHost;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CardGamesMod.Tests;

public sealed class Game
{
    public readonly World World = new World();
    public readonly StringWriter Log = new StringWriter();
    public readonly string ConfigPath;

    public Game()
    {
        string dir = Path.Combine(Path.GetTempPath(), "cardgames-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Directory.SetCurrentDirectory(dir);
        ConfigPath = Path.Combine(dir, "BepInEx", "config", "britetor.bigwalk.cardgames.cfg");
        Console.SetOut(Log);
        World.Spawn(new[] { "Alice", "Bob", "Carol" });
        World.LoadPlugin();
    }
}

[CollectionDefinition("game")]
public sealed class GameCollection : ICollectionFixture<Game> { }

[Collection("game")]
public abstract class Table
{
    protected static readonly string[] Ranks = { "3", "4", "5", "6", "7", "8", "9", "10", "J", "Q", "K", "A", "2" };
    protected readonly Game G;
    protected World W => G.World;

    protected Table(Game game) { G = game; }

    /// <summary>A new scene with these players, both games ended, client-host off, the menu open on the tab.</summary>
    protected void Fresh(string[] names = null, bool client = false, int tab = 0, int mode = 0, int players = 3)
    {
        names ??= new[] { "Alice", "Bob", "Carol" };
        UnityEngine.Random.InitState(1);
        W.Spawn(names);
        foreach (int t in new[] { 1, 0 })
        {
            Tab(t);
            Click("我来主持");
            Click("结束");
        }
        DouDiZhuTool.LandlordEntry.Value = mode;
        Click((tab == 0 ? players : 3) + " 人");
        if (client) W.Spawn(names, client: true);
        Tab(tab);
        if (tab == 1) Click(players.ToString());
    }

    protected void Tab(int tab)
    {
        W.Frame();
        if (GUI.Drawn.Count == 0) W.Run("key F4");
        Click(tab == 0 ? "斗地主" : "骗子酒馆");
    }

    protected void Click(string label) => Assert.Equal("", W.Run("click " + label));
    protected void Say(int player, string text) => W.Run("say " + player + " " + text);
    protected string Sign(int player) => W.SignText(player);
    protected bool Drawn(string text) => GUI.Drawn.Any(d => d.Text.Contains(text));

    /// <summary>Deals with seed after seed until the hands fit.</summary>
    protected void DealUntil(Func<bool> fits, string button = "发牌")
    {
        for (int seed = 1; seed < 20000; seed++)
        {
            UnityEngine.Random.InitState(seed);
            Click(button);
            if (fits()) return;
        }
        throw new InvalidOperationException("no deal fits");
    }

    // ---- Dou Dizhu hands, read off the signs

    protected List<string> Hand(int player)
    {
        var cards = Sign(player).Split('\n')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        if (cards.Count > 0 && (cards[0] == "地主" || cards[0] == "农民")) cards.RemoveAt(0);
        return cards;
    }

    protected static int Value(string card) =>
        card == "大王" ? 17 : card == "小王" ? 16 : Array.IndexOf(Ranks, card.Substring(0, card.Length - 1)) + 3;

    /// <summary>len consecutive ranks from 3 to A, group cards of each, starting above <paramref name="above"/>; null if none.</summary>
    protected static List<string> Chain(List<string> hand, int group, int len, int above = 0)
    {
        for (int s = Math.Max(3, above + 1); s + len - 1 <= 14; s++)
            if (Enumerable.Range(s, len).All(v => hand.Count(c => Value(c) == v) >= group))
                return Enumerable.Range(s, len).SelectMany(v => hand.Where(c => Value(c) == v).Take(group)).ToList();
        return null;
    }

    /// <summary>n cards of each of <paramref name="ranks"/> other ranks than those in <paramref name="used"/>; null if too few.</summary>
    protected static List<string> Wings(List<string> hand, List<string> used, int ranks, int n)
    {
        if (used == null) return null;
        var picked = hand.Where(c => used.All(u => Value(u) != Value(c))).GroupBy(Value)
            .Where(g => g.Count() >= n).Take(ranks).SelectMany(g => g.Take(n)).ToList();
        return picked.Count == ranks * n ? used.Concat(picked).ToList() : null;
    }

    protected static string Cards(IEnumerable<string> cards) => cards == null ? null : string.Join(" ", cards);

    // ---- Liar's Bar hands: "1Qx2 2Ax3" on the sign's second line

    protected List<(int number, string kind, int count)> Groups(int player)
    {
        string[] lines = Sign(player).Split('\n');
        if (lines.Length < 2 || lines[1] == "（无牌）") return new List<(int, string, int)>();
        return lines[1].Split(' ').Select(g => (g[0] - '0', g.Substring(1, g.LastIndexOf('x') - 1), g[g.Length - 1] - '0')).ToList();
    }

    protected static string Claim(string sign) => sign.Split("本轮:")[1].Split(' ')[0];
}
