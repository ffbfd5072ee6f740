/*
 * Runs a bluffing card game, Liar's Bar style, on the name signs that players hold in a
 * Mirror-networked Unity game, plus a few menu helpers. StartGame takes the sign holders as seats,
 * and NextRound deals five cards each and picks a claimed card. OnChat then sends the current
 * player's message to TryPlay and the next player's answer to OnDecideChat. A doubt calls Reveal,
 * which spins a shared roulette and shows the real cards; Tick starts the next round after the
 * reveal delay or calls Finish. All game state lives in static fields, and RefreshSigns redraws
 * every sign through WriteSign after each change. I18n picks the Chinese or English string,
 * TexProbe provides the tinted panel texture, and MenuInput saves and restores the cursor and
 * EventSystem around the menu.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Mirror;
using UnityEngine;
using UnityEngine.EventSystems;

namespace CardGamesMod
{
    /// <summary>
    /// 轻量中英双语 i18n：默认中文，桌游菜单（F4）的「中文/EN」按钮实时切换。
    /// 内部只有中文字面量通过 T(zh, en) 取词，所以运行时切换不需要逐字重画。
    /// </summary>
    internal static class I18n
    {
        /// <summary>
        /// Null until Init runs; until then IsEnglish is false, so T always returns the Chinese
        /// text.
        /// </summary>
        private static ConfigEntry<bool> _english;
        internal static bool IsEnglish { get { return _english != null && _english.Value; } }

        internal static void Init(ConfigFile config)
        {
            // A second Init is ignored, even if it passes a different ConfigFile, so the first
            // binding stays.
            if (_english != null) return;
            _english = config.Bind("界面/UI", "English", false,
                "界面语言：false=中文，true=English。也可用烟花菜单的「中/EN」按钮实时切换。");
        }

        /// <summary>
        /// The choice is made when T is called, so text already built and stored, such as
        /// LiarBarTool.Status, keeps its old language after a Toggle.
        /// </summary>
        internal static string T(string zh, string en) { return IsEnglish ? en : zh; }

        /// <summary>Flip the language at runtime (the 中文/EN button of the F4 menu). Returns the new IsEnglish.</summary>
        internal static bool Toggle()
        {
            // Before Init there is no entry to flip, so the call does nothing and reports Chinese.
            if (_english == null) return false;
            _english.Value = !_english.Value;
            return _english.Value;
        }

        /// <summary>
        /// ButtonLabel names the language a click would switch to, while CurrentLabel names the one
        /// now in use.
        /// </summary>
        internal static string ButtonLabel { get { return IsEnglish ? "中文" : "EN"; } }
        internal static string CurrentLabel { get { return IsEnglish ? "English" : "中文"; } }
    }

    internal static class LiarBarTool
    {
        /// <summary>
        /// The last message shown to the user; each action overwrites it, and it is not cleared
        /// between games.
        /// </summary>
        internal static string Status = "";

        /// <summary>
        /// Running log of game events, capped at 40 by Note and cleared by StartGame.
        /// </summary>
        internal static readonly List<string> History = new List<string>();

        // ----------------------------------------------------------------- consts

        // 牌库：20 张 —— Q×6 + A×6 + K×6 + 小丑×2
        private const string K_Q = "Q";
        /// <summary>
        /// Card kinds are plain strings compared by value in CardOrder, TryPlay and Reveal; only Q,
        /// A and K can be the claim, and the joker counts as a wildcard.
        /// </summary>
        private const string K_A = "A";
        private const string K_K = "K";
        private const string K_JOKER = "小丑";

        /// <summary>
        /// A struct: code that edits a copy taken from _seats must write it back with _seats[i] =
        /// s. The hand list is shared by reference, so changes to it show up even before the
        /// write-back.
        /// </summary>
        private struct PSeat
        {
            public Prop sign;               // the prop card hanging with this player's name on it
            public PlayerCharacter player;  // the player holding the sign
            public List<string> hand;
            public bool alive;
            public int hits;                // how many death rolls they lost
        }

        /// <summary>
        /// Idle and Over both mean not running. Order: Playing → Decide, then back to Playing if
        /// the decider believes or on to Reveal if they doubt; Tick takes Reveal to Playing again
        /// or to Over.
        /// </summary>
        private enum Phase
        {
            Idle,
            Playing,   // someone is laying cards down
            Decide,    // the last player's hand is closed until the decider believes or doubts
            Reveal,    // show what was laid and run the roulette, then a new round
            Over
        }

        private static readonly List<PSeat> _seats = new List<PSeat>();
        private static Phase _phase = Phase.Idle;

        /// <summary>
        /// Starts as K; the first round's claim is random and is not checked against it.
        /// </summary>
        private static string _claim = K_K;    // this round's named card
        private static int _turn = -1;         // whose turn to lay cards (when _phase == Playing)
        private static int _decider = -1;       // whose turn to believe or doubt (when _phase == Decide)
        private static int _roundStarter = 0;   // who starts the current round
        private static int _round = 0;          // round counter, cosmetic

        /// <summary>
        /// Stays -1 until someone plays in the current round; RefreshSigns shows the last-hand line
        /// only once it is set.
        /// </summary>
        private static int _lastSeat = -1;      // who laid the most recent hand
        private static int _lastCount = 0;      // how many cards they claim to have laid

        // what's actually in the pile (reality), revealed when someone doubts
        private static readonly List<string> _lastActual = new List<string>();

        private static string _revealText = "";        // sign text during the reveal phase
        /// <summary>
        /// Reveal sets this 8 seconds ahead, and Tick compares it with Time.unscaledTime.
        /// </summary>
        private static float _revealUntil = 0f;       // unscaledTime when the reveal ends and the next round starts

        // 轮盘：每次开牌扣扳机前子弹数 +1（上限 6 发，中弹概率 = 子弹数/6）；
        // 只要有人被打中就把子弹数归零，下次开牌又从 1 发开始。
        private static int _shots = 0;
        /// <summary>
        /// Tick does its work at most once every 0.5 seconds of unscaled time.
        /// </summary>
        private static float _nextTick = 0f;

        // 客户端主持：把 IsHost 设成 true，之后所有往牌上写字 / 内部状态机都在本地跑。
        internal static bool ClientHost = false;
        /// <summary>
        /// True in Playing, Decide and Reveal.
        /// </summary>
        internal static bool IsRunning { get { return _phase != Phase.Idle && _phase != Phase.Over; } }
        /// <summary>
        /// Only the instance where this is true runs the state machine and reads chat; a client
        /// becomes host through ToggleClientHost.
        /// </summary>
        internal static bool IsHost { get { return NetworkServer.active || ClientHost; } }

        // 人数 2-4（牌库 20 张够 4 人各 5 张），默认 3
        internal static ConfigEntry<int> PlayersEntry;
        /// <summary>
        /// Clamps the setting to 2..4, so a value of 6 gives 4 and 1 gives 2; before Install there
        /// is no entry and the count is 3.
        /// </summary>
        internal static int PlayerCount
        {
            get
            {
                if (PlayersEntry == null) return 3;
                return Mathf.Clamp(PlayersEntry.Value, 2, 4);
            }
        }

        /// <summary>
        /// On a real server the flag is forced off, because IsHost is already true there; on a
        /// client each call flips it.
        /// </summary>
        internal static void ToggleClientHost()
        {
            if (NetworkServer.active)
            {
                ClientHost = false;
                Status = I18n.T("你是房主，直接点「发牌」即可", "You are the host, just click Deal");
                return;
            }

            ClientHost = !ClientHost;
            Status = ClientHost
                ? "客户端主持已开：点「发牌（每人 5 张）」开一局（写牌走 CmdSendNewText）"
                : "已退出客户端主持";
            Note(Status);
            if (Log != null) Log.LogInfo("[骗子酒馆] " + Status);
        }

        private static ManualLogSource Log;

        /// <summary>Read config entries. Called once at plugin start.</summary>
        internal static void Install(ManualLogSource log, ConfigFile cfg)
        {
            // Set before anything logs; every other method null-checks Log, so it still runs
            // before Install but writes nothing.
            Log = log;
            // Until this binding exists, PlayerCount falls back to 3.
            PlayersEntry = cfg.Bind(
                "骗子酒馆",
                "人数",
                3,
                "2 / 3 / 4 人（牌库 20 张，每人 5 张）");
            Log.LogInfo("[骗子酒馆] 已就绪（房主发起，每人 5 张，聊天出牌/质疑）");
        }

        private static void Note(string s)
        {
            if (string.IsNullOrEmpty(s)) return;
            // Empty messages are skipped, and the oldest entries are dropped so at most 40 remain.
            History.Add(s);
            while (History.Count > 40) History.RemoveAt(0);
        }

        // ----------------------------------------------------------------- helpers

        private static string Name(int i)
        {
            // Out-of-range indices, such as _lastSeat at -1, give "?" and do not throw.
            if (i < 0 || i >= _seats.Count) return "?";
            try
            {
                var pc = _seats[i].player;
                if (pc != null)
                {
                    string n = null;
                    // The display-name lookup may throw, which is swallowed. A null, empty or
                    // "某玩家" result falls back to a seat label, so seat 0 becomes "玩家1".
                    try { n = DouDiZhuTool.DisplayName(pc); } catch { }
                    if (!string.IsNullOrEmpty(n) && n != "某玩家") return n;
                }
            }
            catch { }
            return "玩家" + (i + 1);
        }

        private static int AliveCount()
        {
            // Counts seats still marked alive; used for the sign info line and by Tick to decide
            // when the game ends.
            int n = 0;
            for (int i = 0; i < _seats.Count; i++) if (_seats[i].alive) n++;
            return n;
        }

        // ----------------------------------------------------------------- sign discovery

        /// <summary>Every hanging name card: a prop named *SignProp* but not *Permo*, with who's holding it.</summary>
        private static List<PSeat> FindSignHolders()
        {
            var outs = new List<PSeat>();
            try
            {
                // Scans every loaded Prop on each call. The order of the results decides which
                // holders become seats 0..n-1 in StartGame.
                var all = UnityEngine.Object.FindObjectsOfType<Prop>();
                if (all == null) return outs;
                for (int i = 0; i < all.Length; i++)
                {
                    var p = all[i];
                    if (p == null || p.gameObject == null) continue;
                    string raw = p.gameObject.name;
                    if (string.IsNullOrEmpty(raw)) continue;
                    string low = raw.ToLowerInvariant();
                    // Case-insensitive match on the GameObject name: it must contain "signprop"
                    // and must not contain "permo".
                    if (low.Contains("signprop") && !low.Contains("permo"))
                    {
                        PlayerCharacter holder = null;
                        try { holder = p.exclusiveHolder; } catch { }
                        // Signs that nobody holds are skipped; each match becomes a fresh seat
                        // that is alive, has no hits and has an empty hand.
                        if (holder == null) continue;
                        outs.Add(new PSeat { sign = p, player = holder, hand = new List<string>(), alive = true, hits = 0 });
                    }
                }
            }
            catch (Exception e)
            {
                // An exception stops the scan, but the holders already found are still returned.
                if (Log != null) Log.LogInfo("[骗子酒馆] 找牌异常：" + e.GetBaseException().Message);
            }
            return outs;
        }

        /// <summary>Write text on a sign. Server path if we're host, command path if we're a client.</summary>
        private static void WriteSign(Prop sign, string text)
        {
            // A sign needs a PeckEffectTextInput component; without one the write is logged and
            // skipped.
            if (sign == null || sign.gameObject == null) return;
            try
            {
                var pti = sign.GetComponent<PeckEffectTextInput>();
                if (pti == null)
                {
                    if (Log != null) Log.LogInfo("[骗子酒馆] 这块牌子没有 PeckEffectTextInput");
                    return;
                }
                string safe = text ?? "";
                // On a server the text is set directly; a client host sends it as a command
                // instead. Null becomes an empty string, which is how EndGame blanks the signs.
                if (NetworkServer.active)
                    pti.ServerSetText(safe, "骗子酒馆");
                else
                    pti.CmdSendNewText(safe, null);
            }
            catch (Exception e)
            {
                if (Log != null) Log.LogInfo("[骗子酒馆] 写牌异常：" + e.GetBaseException().Message);
            }
        }

        // ----------------------------------------------------------------- hand / deck

        /// <summary>按牌种归组后的"可选牌型"，顺序固定（用来把编号稳定地对应到具体牌种）。</summary>
        private static List<string> GroupKeys(List<string> hand)
        {
            // Lists each distinct card kind once, ordered Q, A, K, joker. For example, a hand of
            // [K, Q, K, 小丑] gives [Q, K, 小丑], so number 2 means K; numbers shift when a kind runs
            // out.
            var outs = new List<string>();
            if (hand == null || hand.Count == 0) return outs;
            var seen = new Dictionary<string, bool>();
            for (int i = 0; i < hand.Count; i++)
            {
                var c = hand[i];
                if (string.IsNullOrEmpty(c)) continue;
                if (seen.ContainsKey(c)) continue;
                seen[c] = true;
                outs.Add(c);
            }
            outs.Sort(delegate(string a, string b)
            {
                return CardOrder(a).CompareTo(CardOrder(b));
            });
            return outs;
        }

        /// <summary>
        /// Sort rank for GroupKeys; any unknown string ranks 9 and sorts after the four real kinds.
        /// </summary>
        private static int CardOrder(string c)
        {
            switch (c)
            {
                case K_Q: return 0;
                case K_A: return 1;
                case K_K: return 2;
                case K_JOKER: return 3;
                default: return 9;
            }
        }

        /// <summary>手牌编号 = 牌种编号，不是逐张编号：每张就一种牌"A"，编号跟着张数走太难记。</summary>
        private static string JoinGrouped(List<string> hand)
        {
            // Builds number, kind, 'x' and count per group. For example, [K, Q, K, 小丑] gives "1Qx1
            // 2Kx2 3小丑x1", and these are the numbers that TryPlay accepts.
            var keys = GroupKeys(hand);
            if (keys.Count == 0) return "（无牌）";
            var sb = new StringBuilder();
            for (int i = 0; i < keys.Count; i++)
            {
                if (i > 0) sb.Append(' ');
                int n = 0;
                for (int k = 0; k < hand.Count; k++) if (hand[k] == keys[i]) n++;
                sb.Append(i + 1).Append(keys[i]).Append('x').Append(n);
            }
            return sb.ToString();
        }

        // ----------------------------------------------------------------- board

        private static void RefreshSigns()
        {
            // One info line shared by every sign; the round shows as at least 1, even before the
            // first deal has counted.
            string info = "本轮:" + _claim + " · 存活 " + AliveCount() + " · 第 " + Mathf.Max(1, _round) + " 局";
            for (int i = 0; i < _seats.Count; i++)
            {
                var seat = _seats[i];
                if (seat.sign == null || seat.sign.gameObject == null) continue;
                // Checked before the Reveal branch, so eliminated seats keep their elimination
                // text even during a reveal.
                if (!seat.alive)
                {
                    WriteSign(seat.sign, "【骗子酒馆】\n" + Name(i) + " 已中弹出局\n" +
                                         (seat.hits > 0 ? "（中弹 " + seat.hits + " 次）" : ""));
                    continue;
                }

                // During Reveal every living seat shows the same reveal text instead of its hand.
                if (_phase == Phase.Reveal)
                {
                    WriteSign(seat.sign, _revealText);
                    continue;
                }

                var sb = new StringBuilder();
                // The header marks the player who should lay cards or the player who should
                // answer; other seats show their name.
                sb.Append("【骗子酒馆】").Append(i == _turn ? "★到你了" : (i == _decider ? "★轮到你表态" : Name(i))).Append('\n');
                sb.Append(JoinGrouped(seat.hand)).Append('\n');
                sb.Append(info).Append('\n');
                // Only the decider sees the claimed count and the x / b prompt; the player to lay
                // cards sees the input format.
                if (_phase == Phase.Decide && i == _decider)
                {
                    sb.Append(Name(_lastSeat)).Append(" 扣着出了 ").Append(_lastCount).Append(" 张\n");
                    sb.Append("信:x  不信:b");
                }
                else if (_phase == Phase.Playing && i == _turn)
                {
                    sb.Append("出 1~3 张：编号+张数（22=第2种出2张）");
                }
                else if (_lastSeat >= 0)
                {
                    sb.Append("上一手:").Append(Name(_lastSeat)).Append(" 出了 ").Append(_lastCount).Append(" 张");
                }

                WriteSign(seat.sign, sb.ToString());
            }
        }

        // ----------------------------------------------------------------- deal

        private static List<string> BuildDeck()
        {
            // 6 Q, 6 A, 6 K and 2 jokers make 20 cards: four players at five each use all of them,
            // while three players leave 5 undealt.
            var d = new List<string>(20);
            for (int i = 0; i < 6; i++) d.Add(K_Q);
            for (int i = 0; i < 6; i++) d.Add(K_A);
            for (int i = 0; i < 6; i++) d.Add(K_K);
            d.Add(K_JOKER);
            d.Add(K_JOKER);
            return d;
        }

        private static void Shuffle(List<string> d)
        {
            // Fisher–Yates shuffle; the integer Random.Range excludes its upper bound, so i + 1
            // lets j equal i.
            for (int i = d.Count - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                var tmp = d[i]; d[i] = d[j]; d[j] = tmp;
            }
        }

        // ----------------------------------------------------------------- lifecycle

        internal static void StartGame()
        {
            // Only the host instance may start, because only it runs the state machine and hears
            // chat.
            if (!IsHost)
            {
                Status = I18n.T("骗子酒馆需要房主发起，或客户端点「我来主持（客户端改字）」", "Host needed, or client click I host");
                if (Log != null) Log.LogInfo("[骗子酒馆] " + Status);
                return;
            }

            // Refuses while DouDiZhuTool reports that its game is running, because the two games
            // use the same signs and chat.
            if (DouDiZhuTool.IsRunning)
            {
                Status = I18n.T("斗地主还在进行，先点斗地主的「结束 / 清空牌子」", "Dou Dizhu is running, end it first");
                if (Log != null) Log.LogInfo("[骗子酒馆] " + Status);
                return;
            }

            // All state is reset before the holders are counted, so a start that fails for lack of
            // holders leaves the game Idle with no seats.
            History.Clear();

            _seats.Clear();
            _phase = Phase.Idle;
            _shots = 0;
            _round = 0;
            _roundStarter = 0;
            _turn = _lastSeat = _decider = -1;
            _lastCount = 0;
            _lastActual.Clear();
            _revealText = "";

            int n = PlayerCount;
            var holders = FindSignHolders();
            // At least n held signs are needed; any extra holders beyond the first n in scan order
            // are left out.
            if (holders.Count < n)
            {
                Status = I18n.T("需要 ", "Need ") + n + I18n.T(" 人各拿一块指示牌（当前 ", " sign holders needed (now ") + holders.Count + I18n.T(" 人拿着）", " holding)");
                if (Log != null) Log.LogInfo("[骗子酒馆] " + Status);
                return;
            }

            for (int i = 0; i < n; i++)
            {
                var s = holders[i];
                s.alive = true;
                s.hits = 0;
                _seats.Add(s);
            }

            Note("房主开了一局骗子酒馆（" + n + " 人）");
            // NextRound sets _claim and _turn, which the status line below reads.
            NextRound(true);
            Status = I18n.T("骗子酒馆开局：", "Liar's Bar start: ") + n + I18n.T(" 人，本轮指定 ", " players, claimed ") + _claim + I18n.T("；轮到 ", "; now ") + Name(_turn);
            Note(Status);
            if (Log != null) Log.LogInfo("[骗子酒馆] " + Status);
        }

        /// <summary>Start a fresh round: reshuffle 20 cards to everyone, a new claim, the starting player rotates.</summary>
        private static void NextRound(bool first)
        {
            // The round counter goes up and the last-hand data is cleared, so RefreshSigns shows
            // no previous play.
            _round++;
            _lastSeat = -1;
            _lastCount = 0;
            _lastActual.Clear();
            _revealText = "";

            // 随机一个新的指定牌
            var claims = new[] { K_Q, K_A, K_K };
            // The claim is drawn only from Q, A and K; the joker is never claimed.
            string newClaim = claims[UnityEngine.Random.Range(0, claims.Length)];
            // 保证和上一轮不一样
            if (!first && newClaim == _claim && _seats.Count > 1) newClaim = claims[(Array.IndexOf(claims, newClaim) + 1) % claims.Length];
            _claim = newClaim;

            var deck = BuildDeck();
            Shuffle(deck);

            // Every seat gets a new hand list; eliminated seats get an empty one.
            for (int i = 0; i < _seats.Count; i++)
            {
                var s = _seats[i];
                s.hand = new List<string>();
                if (s.alive)
                {
                    // Deals five cards from the front of the shuffled deck; with at most four
                    // seats the 20 cards never run out, and the break guards larger tables.
                    for (int c = 0; c < 5; c++)
                    {
                        if (deck.Count <= 0) break;
                        s.hand.Add(deck[0]);
                        deck.RemoveAt(0);
                    }
                }
                _seats[i] = s;
            }

            // The first round starts at the first living seat from 0; later rounds start after the
            // last starter. For example, with 3 seats, starter 1 and seat 2 out, the next starter
            // is 0.
            _roundStarter = NextAlive(first ? 0 : _roundStarter + 1);
            // NextAlive gives -1 only when no seat is alive.
            if (_roundStarter < 0)
            {
                Finish(); // nobody left alive
                return;
            }

            _turn = _roundStarter;
            _decider = -1;
            _phase = Phase.Playing;

            Note(I18n.T("第 ", "Round ") + _round + " 局：指定 " + _claim + "，从 " + Name(_turn) + " 开始");
            RefreshSigns();
        }

        internal static void EndGame()
        {
            // Blanks every sign before the seat list is dropped, so no sign keeps old game text.
            for (int i = 0; i < _seats.Count; i++) WriteSign(_seats[i].sign, "");

            _seats.Clear();
            _phase = Phase.Idle;
            _turn = _lastSeat = _decider = -1;
            _lastActual.Clear();
            _revealText = "";
            _round = 0;
            _shots = 0;
            Status = I18n.T("骗子酒馆已结束", "Liar's Bar ended");
            if (Log != null) Log.LogInfo("[骗子酒馆] " + Status);
        }

        private static void Finish()
        {
            // Find the winner: the first player still alive.
            int winner = -1;
            // The winner is the lowest-numbered living seat; if none is alive, winner stays -1 and
            // the status reports everyone out.
            for (int i = 0; i < _seats.Count; i++) if (_seats[i].alive) { winner = i; break; }

            // Over makes IsRunning false, so Tick and OnChat ignore the game from here; the final
            // texts stay on the signs until EndGame.
            _phase = Phase.Over;
            _turn = _decider = -1;
            for (int i = 0; i < _seats.Count; i++)
            {
                var seat = _seats[i];
                if (seat.sign == null || seat.sign.gameObject == null) continue;
                if (i == winner)
                    WriteSign(seat.sign, "【骗子酒馆】\n" + Name(i) + " 最后活着\n赢了!");
                else
                    WriteSign(seat.sign, "【骗子酒馆】\n" + Name(i) + " 已出局\n中弹 " + seat.hits + " 次");
            }
            Status = winner >= 0 ? "骗子酒馆结束：胜者 " + Name(winner) : "骗子酒馆结束：全员出局";
            Note(Status);
            if (Log != null) Log.LogInfo("[骗子酒馆] " + Status);
        }

        /// <summary>主循环轮询：主要是给"开牌阶段"的倒计时用。</summary>
        internal static void Tick()
        {
            // Reveal is the only phase with a timed step; the other phases advance only through
            // chat.
            if (!IsRunning) return;
            if (Time.unscaledTime < _nextTick) return;
            _nextTick = Time.unscaledTime + 0.5f;

            // Because of the 0.5-second throttle, the next round can start up to half a second
            // after _revealUntil.
            if (_phase == Phase.Reveal && Time.unscaledTime >= _revealUntil)
            {
                // 开牌结束，开下一局
                if (AliveCount() <= 1) { Finish(); return; }
                NextRound(false);
                Status = I18n.T("第 ", "Round ") + _round + I18n.T(" 局开始：指定 ", " starts: claimed ") + _claim + I18n.T("；轮到 ", "; now ") + Name(_turn);
                if (Log != null) Log.LogInfo("[骗子酒馆] " + Status);
            }
        }

        // ----------------------------------------------------------------- chat entry point

        internal static void OnChat(PlayerCharacter sender, string text)
        {
            try
            {
                if (sender == null || string.IsNullOrEmpty(text)) return;
                // Non-host instances return here, so only the host changes game state.
                if (!IsHost || !IsRunning) return;
                if (DouDiZhuTool.IsRunning) return; // avoid cross-talk if both somehow ran

                int idx = -1;
                // The sender is matched against each seat's player; anyone without a seat, or
                // already eliminated, is ignored.
                for (int i = 0; i < _seats.Count; i++) if (_seats[i].player == sender) { idx = i; break; }
                if (idx < 0 || !_seats[idx].alive) return;

                string raw = text.Trim();
                // Lowercased with ASCII and full-width spaces removed for matching; the trimmed
                // raw text is kept for status messages.
                string flat = raw.ToLowerInvariant().Replace(" ", "").Replace("　", "");
                if (flat.Length == 0) return;

                // Chat during Reveal falls through both branches and is ignored.
                if (_phase == Phase.Decide) OnDecideChat(idx, flat);
                else if (_phase == Phase.Playing)
                {
                    // A play out of turn is only logged; it does not change state.
                    if (idx != _turn)
                    {
                        if (Log != null) Log.LogInfo("[骗子酒馆] " + Name(idx) + " 还没轮到（当前 " + Name(_turn) + "）");
                    }
                    else TryPlay(idx, raw, flat);
                }
            }
            catch (Exception e)
            {
                if (Log != null) Log.LogInfo("[骗子酒馆] 聊天异常：" + e.GetBaseException().Message);
            }
        }

        // -------------------------------------------------------------- 出牌

        /// <summary>
        /// 玩家在聊天栏发牌：「<编号><张数>」，如 22 = 第 2 种牌出 2 张。
        /// 编号指这次要出的是手牌里的第几种牌（不是你手上一共几张牌）。
        /// 编号只占一位数时用最后一位张数默认 1（如 "3" = 第3种出1张，"33" = 第3种出3张）。
        /// 兼容文字写法：如「XA」「X-A」等中间塞字母时，回退到「文字匹配牌种」。
        /// </summary>
        private static void TryPlay(int idx, string raw, string flat)
        {
            // The struct copy shares the hand list with the stored seat.
            var seat = _seats[idx];
            var keys = GroupKeys(seat.hand);
            if (keys.Count == 0)
            {
                Status = Name(idx) + " 手里已经没牌了";
                if (Log != null) Log.LogInfo("[骗子酒馆] " + Status);
                return;
            }

            // ---- 1) 直接数字解读：编号+张数
            int num = -1;
            int cnt = 0;
            // All-digit input: one digit means kind with count 1, two digits mean kind then count
            // ("22" is kind 2, count 2). Three or more digits leave num at -1 and fall through to
            // name matching.
            if (IsAllDigits(flat))
            {
                if (flat.Length == 1) { num = flat[0] - '0'; cnt = 1; }
                else if (flat.Length == 2) { num = flat[0] - '0'; cnt = flat[1] - '0'; }
            }
            else
            {
                // 数字也可能和文字混着改写（如「2x2」「2 个 2」），把全角/分隔符/文字部分扔掉，数字留下
                string digits = "";
                // Keeps only ASCII digits and reads the first two, so "2x2" gives kind 2 and count
                // 2, while "q" gives no digits and num -1.
                for (int i = 0; i < flat.Length; i++) if (flat[i] >= '0' && flat[i] <= '9') digits = digits + flat[i];
                if (digits.Length >= 1) num = digits[0] - '0';
                if (digits.Length >= 2) cnt = digits[1] - '0';
                else if (digits.Length == 1) cnt = 1; // "2"=第2种出1张 / "22"=第2种出2张
            }

            // ---- 2) 没解读出有效编号 -> 回退到按牌名匹配
            if (num <= 0 || num > keys.Count)
            {
                // The name fallback runs only when the digits gave no valid kind number, so "k"
                // selects K by name; any count already read from digits is kept.
                string byName = MatchByName(flat, keys);
                if (byName == null)
                {
                    Status = I18n.T("看不懂「", "Cannot understand ") + raw + I18n.T("」；输「编号+张数」，如 22 = 第2种出2张", "; enter type+count, e.g. 22 = 2 of type 2");
                    if (Log != null) Log.LogInfo("[骗子酒馆] " + Status);
                    return;
                }
                // The kind number comes from the matched kind's place in the sorted key list.
                num = keys.IndexOf(byName) + 1;
            }

            // A count of 0, as in "20", becomes 1.
            if (cnt <= 0) cnt = 1;
            // More than three cards is rejected, so "19" fails here.
            if (cnt > 3)
            {
                Status = I18n.T("一次最多出 3 张", "Max 3 cards at once");
                if (Log != null) Log.LogInfo("[骗子酒馆] " + Status);
                return;
            }
            if (num <= 0 || num > keys.Count)
            {
                Status = I18n.T("没有第 ", "No type ") + num + I18n.T(" 种牌", " card");
                if (Log != null) Log.LogInfo("[骗子酒馆] " + Status);
                return;
            }

            // ---- 3) 手牌里够不够
            string chosen = keys[num - 1];
            // Rejects a count larger than the number of cards of the chosen kind in the hand.
            int have = 0;
            for (int i = 0; i < seat.hand.Count; i++) if (seat.hand[i] == chosen) have++;
            if (have < cnt)
            {
                Status = Name(idx) + " 手上只有 " + have + " 张 " + chosen;
                if (Log != null) Log.LogInfo("[骗子酒馆] " + Status);
                return;
            }

            // Only the most recent hand is kept for checking; earlier hands that were believed are
            // gone.
            _lastActual.Clear();
            for (int i = 0; i < cnt; i++)
            {
                // Each call to Remove takes out one matching card, so the loop removes exactly cnt
                // cards.
                seat.hand.Remove(chosen);
                _lastActual.Add(chosen);
            }
            // Writes the seat back; the hand list was already changed in place.
            _seats[idx] = seat;
            _lastSeat = idx;
            _lastCount = cnt;

            _turn = -1;
            // The decider is the next living seat after the player; if the player is the only seat
            // alive, the search comes back to them.
            _decider = NextAlive(idx + 1);
            // -1 only when no seat is alive.
            if (_decider < 0) { Finish(); return; }
            _phase = Phase.Decide;

            Status = Name(idx) + " 扣着出了 " + cnt + " 张，轮到 " + Name(_decider) + " 表态";
            Note(Name(idx) + " 出了 " + cnt + " 张");
            if (Log != null) Log.LogInfo("[骗子酒馆] " + Status);
            RefreshSigns();
        }

        /// <summary>文字匹配作为回退：数字解读失败时才走这里（小丑匹配"丑"/"王"）。</summary>
        private static string MatchByName(string flat, List<string> keys)
        {
            for (int i = 0; i < keys.Count; i++)
            {
                string k = keys[i];
                string lower = k.ToLowerInvariant();
                if (flat.Contains(lower)) return k;
                if (k == K_JOKER)
                {
                    if (flat.Contains("丑") || flat.Contains("王")) return k;
                }
            }
            return null;
        }

        // -------------------------------------------------------------- 质疑

        private static void OnDecideChat(int idx, string flat)
        {
            // Messages from anyone other than the decider are ignored in this phase.
            if (idx != _decider) return;

            // 「信」= 相信，轮到表态那家接着出牌；「不信」= 质疑，开牌
            bool believe;
            // The whole flattened message must equal one of these words, so ordinary chat that
            // only contains them is ignored.
            if (flat == "信" || flat == "x" || flat == "过" || flat == "信他" || flat == "y") believe = true;
            else if (flat == "不" || flat == "不信" || flat == "b" || flat == "不行" || flat == "n" || flat == "质疑" || flat == "开") believe = false;
            else return;

            if (believe)
            {
                // Believing makes the decider the next player, or the next living seat that still
                // holds cards; when nobody holds cards any more, a new round is dealt. The laid
                // cards are not returned to anyone.
                int believer = _decider;
                // Starting from the decider, the search takes at most one step per seat and skips
                // seats with empty hands. For example, if decider 1 has no cards and seat 2 still
                // has cards, seat 2 plays next.
                _turn = _decider;
                for (int k = 0; k < _seats.Count && _seats[_turn].hand.Count == 0; k++) _turn = NextAlive(_turn + 1);
                _decider = -1;
                _phase = Phase.Playing;
                // NextRound resets _turn to the new starter, so the status below names that
                // player.
                if (_seats[_turn].hand.Count == 0) NextRound(false);
                Status = Name(believer) + " 选择相信，轮到" + (_turn == believer ? "他" : " " + Name(_turn) + " ") + "出牌（本轮 " + _claim + "）";
                Note(Name(believer) + " 选择相信");
                if (Log != null) Log.LogInfo("[骗子酒馆] " + Status);
                RefreshSigns();
                return;
            }

            // 开牌：真话 = 上一手里每张都是本轮指定牌（小丑通配）；假话 = 有任何一张不对
            Reveal();
        }

        /// <summary>开牌：亮出上一手真实的牌 + 质疑对错 + 扣扳机。</summary>
        private static void Reveal()
        {
            // Truthful means every laid card is the claim or a joker: with claim A, [A, 小丑] is
            // true and [A, K] is a lie.
            bool truthful = true;
            for (int i = 0; i < _lastActual.Count; i++)
            {
                var c = _lastActual[i];
                if (c != _claim && c != K_JOKER) { truthful = false; break; }
            }

            // 扣扳机的人：真话 → 质疑错的那家；假话 → 撒谎那家
            int loser = truthful ? _decider : _lastSeat;
            // The doubter pulls the trigger after a wrong doubt, and the liar pulls it after a
            // caught lie.
            string why = truthful ? ("全是真的 → " + Name(_decider) + " 质疑错，扣扳机")
                                  : ("有假牌 → " + Name(_lastSeat) + " 撒谎，扣扳机");

            // One shared counter for all players: each reveal adds a round up to 6, so the chance
            // of a hit rises 1/6, 2/6 and on to 6/6 until someone is hit.
            _shots = Mathf.Clamp(_shots + 1, 1, 6);
            bool hit = UnityEngine.Random.value < (_shots / 6f);
            string result;
            if (hit)
            {
                var seat = _seats[loser];
                // An eliminated seat can't be chosen as a loser again, so hits does not go above
                // 1.
                seat.alive = false;
                seat.hits++;
                _seats[loser] = seat;
                result = "砰！中弹，出局";
                _shots = 0; // 有人中枪 → 子弹数归零
            }
            else
            {
                result = "咔哒…空枪（第 " + _shots + "/6 发）";
            }

            var sb = new StringBuilder();
            sb.Append("【开牌】第 ").Append(Mathf.Max(1, _round)).Append(" 局\n");
            sb.Append(Name(_lastSeat)).Append(" 实际出的牌:").Append(Join(_lastActual)).Append('\n');
            sb.Append(why).Append('\n');
            sb.Append(result);
            // RefreshSigns shows this text on every living seat while the phase is Reveal.
            _revealText = sb.ToString();

            _phase = Phase.Reveal;
            // Tick deals the next round, or finishes the game, once this time has passed.
            _revealUntil = Time.unscaledTime + 8.0f;
            _turn = -1;
            _decider = -1;

            Status = I18n.T("开牌：", "Reveal: ") + (truthful ? I18n.T("真牌", "genuine") : I18n.T("有假", "bluff")) + "；" + result;
            Note(I18n.T("开牌：", "Reveal: ") + Name(_lastSeat) + " 出 " + Join(_lastActual) + "（真=" + truthful + "）；" + result);
            if (Log != null) Log.LogInfo("[骗子酒馆] " + Status);
            RefreshSigns();
        }

        /// <summary>
        /// Lists the cards one by one, in order, separated by spaces (unlike the grouped form); an
        /// empty list gives "（空）".
        /// </summary>
        private static string Join(List<string> cards)
        {
            if (cards == null || cards.Count == 0) return "（空）";
            var sb = new StringBuilder();
            for (int i = 0; i < cards.Count; i++)
            {
                if (i > 0) sb.Append(' ');
                sb.Append(cards[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Accepts ASCII digits only, so full-width digits make this false, and TryPlay's digit
        /// filter drops them as well.
        /// </summary>
        private static bool IsAllDigits(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            for (int i = 0; i < s.Length; i++) if (s[i] < '0' || s[i] > '9') return false;
            return true;
        }

        /// <summary>
        /// Wraps any start index, including negative ones, into the seat range: with n = 3, -1
        /// becomes 2 and 4 becomes 1. The search then checks every seat once, starting there.
        /// </summary>
        private static int NextAlive(int from)
        {
            int n = _seats.Count;
            if (n == 0) return -1;
            int start = ((from % n) + n) % n;
            for (int step = 0; step < n; step++)
            {
                int i = (start + step) % n;
                if (_seats[i].alive) return i;
            }
            return -1;
        }
    }

    /// <summary>
    /// 菜单玻璃面板用的白色贴图：加载时建一次（跨场景保留），绘制时按颜色着色，Round 带圆角、Fill 直角。
    /// DrawOnce 在第一次画菜单时记一笔贴图在不在（探针），之后什么也不做。
    /// </summary>
    internal static class TexProbe
    {
        /// <summary>
        /// A 1×1 white texture that Round tints with the requested color when it draws.
        /// </summary>
        private static Texture2D _white;
        private static bool _probed;

        internal static void Create()
        {
            // Until Create runs, Round and Fill draw nothing and DrawOnce logs that the texture is
            // missing.
            _white = new Texture2D(1, 1);
            _white.SetPixel(0, 0, Color.white);
            _white.Apply();
            // HideAndDontSave keeps the texture out of the hierarchy and stops scene unloads from
            // destroying it.
            _white.hideFlags = HideFlags.HideAndDontSave;
        }

        internal static void DrawOnce()
        {
            // Logs once, the first time it is called, whether the texture exists.
            if (_probed) return;
            _probed = true;
            CardGamesPlugin.Log.LogInfo(_white != null ? "[桌游] 面板贴图就绪" : "[桌游] 面板贴图缺失，菜单只画文字");
        }

        internal static void Round(Rect r, Color c, float radius)
        {
            // This GUI.DrawTexture overload tints with c and rounds the corners by radius; a
            // border width of 0 draws a filled rectangle.
            if (_white != null) GUI.DrawTexture(r, _white, ScaleMode.StretchToFill, true, 0f, c, 0f, radius);
        }

        internal static void Fill(Rect r, Color c) { Round(r, c, 0f); }
    }

    /// <summary>
    /// 菜单防穿透：打开时放出鼠标、停用当前 EventSystem，点菜单不会点到游戏；关闭时按打开前的样子还回去。
    /// </summary>
    internal static class MenuInput
    {
        /// <summary>
        /// Cursor and EventSystem state from before On, restored by Off.
        /// </summary>
        private static bool _cursorVisible;
        private static CursorLockMode _cursorLock;
        private static EventSystem _events;
        private static bool _eventsEnabled;

        /// <summary>
        /// Calls must alternate with Off; a second On in a row would save the menu's own cursor
        /// settings as the ones to restore.
        /// </summary>
        internal static void On()
        {
            _cursorVisible = Cursor.visible;
            _cursorLock = Cursor.lockState;
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            _events = EventSystem.current;
            // Disabling the current EventSystem stops menu clicks from reaching the game's UI; if
            // there is none, only the cursor is changed.
            if (_events != null) { _eventsEnabled = _events.enabled; _events.enabled = false; }
        }

        internal static void Off()
        {
            Cursor.visible = _cursorVisible;
            Cursor.lockState = _cursorLock;
            // Restores the enabled flag on the same EventSystem that On captured, then drops the
            // reference.
            if (_events != null) _events.enabled = _eventsEnabled;
            _events = null;
        }
    }
}
