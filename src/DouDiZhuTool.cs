/*
 * Runs a Dou Dizhu card game in the game world. Each seated player's handheld sign prop shows
 * their private hand, and text chat carries their moves. StartGame on the logic host (the server,
 * or a client with ClientHost on) seats the sign holders and deals. It then either picks a
 * landlord from config or runs the bidding and robbing phases. OnChat routes each seated player's
 * message by the current Phase: bidding, robbing, or play. On the play path the message is parsed
 * against the hand, classified by Eval and checked by Beats against the last play. All game state
 * sits in static fields shared by these methods, and accepted moves end by rewriting the signs
 * through WriteSign. Tick drives the robbing countdown, TickLate turns the held sign, and
 * TickClientResult lets non-hosts read the final banners off sign text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Mirror;
using UnityEngine;

namespace CardGamesMod
{
    /// <summary>
    /// All state is static, so there is one game per process. OnChat ignores everything except
    /// application messages until StartGame has filled the seat list.
    /// </summary>
    internal static class DouDiZhuTool
    {
        // ════════════════════════════════════════════════════════════
        // 状态
        // ════════════════════════════════════════════════════════════

        private static ManualLogSource Log;
        /// <summary>
        /// The local-player delegate set by Install. HostSeat and PickLandlord call it without a
        /// guard, so Install has to run before StartGame.
        /// </summary>
        private static Func<PlayerCharacter> _local;

        /// <summary>
        /// Read only through PlayerCount, which clamps to 3..4. A configured 5 plays as 4, and a 2
        /// plays as 3.
        /// </summary>
        internal static ConfigEntry<int> PlayersEntry;
        /// <summary>
        /// StartGame enters bidding only when the value is exactly 3. PickLandlord treats 0 and 1
        /// specially and sends any other value to the random branch.
        /// </summary>
        internal static ConfigEntry<int> LandlordEntry; // 0发起人 1轮流 2随机 3经典(轮流叫地主+抢地主)

        /// <summary>
        /// One line of user-facing text. Most actions overwrite it, while History keeps the trail.
        /// </summary>
        internal static string Status = "";
        /// <summary>
        /// Capped at 40 entries by Note and cleared by StartGame.
        /// </summary>
        internal static readonly List<string> History = new List<string>();
        /// <summary>房间里其他人发来的「申请开局」昵称，等房主点「同意并开始」。</summary>
        internal static string PendingRequest = "";

        // 客户端收结果：定时扫描场景里指示牌上的文字
        private static float _nextResultScan;
        /// <summary>
        /// The first line of the last result banner already announced, so a scan every half second
        /// doesn't repeat it. It is reset to empty when no banner is found, so the next game's
        /// result is announced again.
        /// </summary>
        private static string _lastClientResult = "";

        /// <summary>客户端主持：非房主也能点「发牌」开局，写牌走 CmdSendNewText。
        /// 再点一次「我来主持（客户端改字）」关闭。</summary>
        internal static bool ClientHost;

        // 牌面顺序：3 最小 ... A 2 小王 大王
        private static readonly string[] Ranks = { "3", "4", "5", "6", "7", "8", "9", "10", "J", "Q", "K", "A", "2" };
        /// <summary>
        /// BuildDeck pairs every entry of Ranks with every suit here: 13 × 4 = 52 cards, plus two
        /// jokers, for 54.
        /// </summary>
        private static readonly string[] Suits = { "♠", "♥", "♦", "♣" };

        // 地主轮换计数
        private static int _rotate;

        /// <summary>
        /// True while a chat application is waiting for ApproveRequest or DenyRequest.
        /// </summary>
        internal static bool HasPending => !string.IsNullOrEmpty(PendingRequest);

        // ── 局面（逻辑永远在房主一台机器算）────────────────────────
        private static readonly List<Seat> _seats = new List<Seat>();
        /// <summary>
        /// An index into _seats, or -1 when no landlord is fixed yet. MarkTurn uses it for the role
        /// tag, and SettleWin uses it to split winners from losers.
        /// </summary>
        private static int _landlordSeat = -1;
        /// <summary>
        /// Only the seat equal to _turn may play in OnChat. It is -1 outside the play phase.
        /// </summary>
        private static int _turn = -1;       // 轮到谁出牌
        /// <summary>
        /// False means the next player leads freely. Beats then accepts any valid pattern, and a
        /// pass is refused.
        /// </summary>
        private static bool _hasLast;
        /// <summary>
        /// The seat whose play is on the table. When passes bring the turn back to it, the trick is
        /// cleared.
        /// </summary>
        private static int _lastSeat = -1;
        /// <summary>
        /// The display text of the last play, cards plus pattern name. It is shown on every sign by
        /// MarkTurn.
        /// </summary>
        private static string _lastText = "";
        /// <summary>
        /// The pattern that the next play must beat, compared field by field in Beats.
        /// </summary>
        private static Pattern _lastPat;

        // ── 阶段：发牌 → 叫地主（轮流）→ 抢地主 → 出牌 ───────────
        private enum Phase { Playing, Bidding, Robbing, Over }
        /// <summary>
        /// Playing is both the active play phase and the idle value after EndGame. That is why
        /// IsRunning also requires seats to exist.
        /// </summary>
        private static Phase _phase = Phase.Playing;
        /// <summary>
        /// Bid order is (_bidStart + _bidCount) mod seat count. Starting at seat 2 with 3 seats,
        /// the order is 2, 0, 1. Redeal restarts from this same seat.
        /// </summary>
        private static int _bidStart = -1;   // 本轮叫地主起始座位
        private static int _bidSeat = -1;     // 轮到叫的座位
        /// <summary>
        /// Counts answers received. When it reaches the seat count, FinishBid decides the landlord.
        /// </summary>
        private static int _bidCount;          // 已表态人数
        /// <summary>
        /// Besides recording bids, this gates robbing: only seats still false may rob.
        /// </summary>
        private static bool[] _called;         // 每人是否叫过地主
        /// <summary>
        /// The first seat that bid. It becomes the landlord outright or the tentative one. -1 means
        /// nobody bid.
        /// </summary>
        private static int _firstCaller = -1;  // 第一个叫地主的座位
        /// <summary>
        /// The undealt remainder: 54 − 51 = 3 cards with 3 players, and 54 − 52 = 2 with 4 players.
        /// BeginPlay adds them to the landlord's hand.
        /// </summary>
        private static List<string> _bottom = new List<string>(); // 底牌
        /// <summary>
        /// A deadline in unscaled time, set 15 seconds after FinishBid opens robbing.
        /// </summary>
        private static float _robUntil;        // 抢地主截止
        /// <summary>
        /// The last whole second written to Status. Tick rewrites Status only when the value
        /// changes.
        /// </summary>
        private static int _robShownSec = -1;  // 上一次显示的秒数（防刷屏）
        /// <summary>
        /// Allows one redeal per game. A second round where everyone passes makes the host seat the
        /// landlord.
        /// </summary>
        private static bool _redealDone;       // 全不叫地主是否已重发过一次

        /// <summary>
        /// The server, or a client that turned ClientHost on. Game logic and sign writes happen
        /// only here.
        /// </summary>
        internal static bool IsLogicHost => NetworkServer.active || ClientHost;
        /// <summary>
        /// False after EndGame because the seats are cleared, and false after SettleWin because the
        /// phase is Over even though the seats remain.
        /// </summary>
        internal static bool IsRunning => _seats.Count > 0 && _phase != Phase.Over;
        internal static bool IsRobbing => _phase == Phase.Robbing;
        /// <summary>
        /// Before Install has bound the entry, the game defaults to 3 players.
        /// </summary>
        internal static int PlayerCount
        {
            get
            {
                if (PlayersEntry == null) return 3;
                return Mathf.Clamp(PlayersEntry.Value, 3, 4);
            }
        }

        /// <summary>
        /// Beats requires equal kind, len and count, so apart from Bomb and Rocket each kind can
        /// only be beaten by the same kind.
        /// </summary>
        private enum PatKind
        {
            Invalid,
            Single, Pair, Triple, TripleSingle, TriplePair,
            Straight, PairStraight, Plane, PlaneSingle, PlanePair,
            FourTwoSingle, FourTwoPair, Bomb, Rocket,
        }

        /// <summary>
        /// The classification Eval returns. count is the number of cards played, so a 5-card
        /// straight and a 6-card straight never compare.
        /// </summary>
        private struct Pattern
        {
            public PatKind kind;
            public int main;  // 关键牌点数（大王17，小王16，2=15，3..A=3..14）
            public int len;   // 链长 / 连对对数 / 飞机组数
            public int count; // 出牌张数
        }

        // ════════════════════════════════════════════════════════════
        // 接口
        // ════════════════════════════════════════════════════════════

        internal static void Install(ManualLogSource log, ConfigFile cfg, Func<PlayerCharacter> local)
        {
            // StartGame logs through Log without a null check, so this assignment has to happen
            // first.
            Log = log;
            _local = local;

            // Both settings live in one config section. The defaults are 3 players and landlord
            // mode 2, which is random.
            PlayersEntry = cfg.Bind("斗地主", "人数", 3, "3 或 4 人");
            LandlordEntry = cfg.Bind("斗地主", "地主方式", 2, "0=房主选 1=轮流 2=随机 3=经典(轮流叫地主+抢地主)");

            // A failure here is only logged, and the rest of Install still runs.
            try { new Harmony("britetor.bigwalk.ddz.chat").PatchAll(typeof(CardGamesChatPatch)); }
            catch (Exception e) { Log?.LogInfo("[斗地主] 聊天补丁安装失败：" + e.GetBaseException().Message); }

            Log.LogInfo("[斗地主] 已就绪（房主发起，每人拿一块指示牌；出牌走聊天）");
        }

        /// <summary>
        /// Empty text is ignored. Beyond 40 entries the oldest ones are dropped first.
        /// </summary>
        internal static void Note(string s)
        {
            if (string.IsNullOrEmpty(s)) return;
            History.Add(s);
            while (History.Count > 40) History.RemoveAt(0);
        }

        /// <summary>
        /// Returns the GameObject name, or the placeholder when the player or object is null or the
        /// access throws.
        /// </summary>
        private static string PlayerName(PlayerCharacter p)
        {
            try { return p != null && p.gameObject != null ? p.gameObject.name : "某玩家"; }
            catch { return "某玩家"; }
        }

        // 显示玩家昵称：先取 CardGamesUtil.NameOf，再取 PlayerCharacter.playerNetworking.username。
        // 每个角色解析到昵称后缓存，之后查字典即可。
        private static readonly Dictionary<int, string> _nameCache = new Dictionary<int, string>();
        private static float _nextNamePrewarm;

        /// <summary>
        /// Tries CardGamesUtil.NameOf, then the networking username, then Networkusername. The
        /// first non-empty result is trimmed and cached under PlayerKey. If none works, it builds a
        /// name from the object-name suffix, and that fallback is not cached, so later calls retry
        /// the real lookups.
        /// </summary>
        internal static string DisplayName(PlayerCharacter p)
        {
            if (p == null) return "某玩家";
            int key = PlayerKey(p);
            // A cached empty string is treated as a miss, so a later call can still fill it.
            if (_nameCache.TryGetValue(key, out var cached) && !string.IsNullOrEmpty(cached)) return cached;

            string name = null;
            try { name = CardGamesUtil.NameOf(p); } catch { }
            if (string.IsNullOrEmpty(name))
            {
                try
                {
                    PlayerNetworking net = p.playerNetworking;
                    if (net != null)
                    {
                        try { name = net.username; } catch { }
                        // Runs only when username came back empty or threw.
                        if (string.IsNullOrEmpty(name)) { try { name = net.Networkusername; } catch { } }
                    }
                }
                catch { }
            }
            if (!string.IsNullOrEmpty(name))
            {
                name = name.Trim();
                _nameCache[key] = name;
                return name;
            }
            // 取不到昵称时：用角色物体名最后一个「-」之后的部分拼成「玩家×××」
            try
            {
                string gameObjectName = p.gameObject != null ? p.gameObject.name : null;
                if (!string.IsNullOrEmpty(gameObjectName))
                {
                    int dash = gameObjectName.LastIndexOf('-');
                    // The check dash + 1 < Length keeps the suffix non-empty. An object named
                    // Player-7 gives 玩家7, while a name ending in a dash falls through to 某玩家.
                    if (dash >= 0 && dash + 1 < gameObjectName.Length) return "玩家" + gameObjectName.Substring(dash + 1);
                }
            }
            catch { }
            return "某玩家";
        }

        // 缓存 key：优先用 netId，拿不到时退回 InstanceID。
        private static int PlayerKey(PlayerCharacter p)
        {
            // The netId is cast to int, which is stable across instances of the same networked
            // player.
            try
            {
                PlayerNetworking net = p.playerNetworking;
                if (net != null) return (int)net.netId;
            }
            catch { }
            // Used when playerNetworking is null or throws.
            try { return p.GetInstanceID(); } catch { }
            // Reached only when both lookups throw, so every such player shares cache slot 0.
            return 0;
        }

        // 每 2 秒最多一次：把场上所有玩家的昵称扫一遍写进缓存。
        private static void PrewarmNames()
        {
            // The 2-second gate uses unscaled time, so it keeps working when timeScale is 0.
            // StartGame zeroes _nextNamePrewarm to force an immediate pass.
            if (Time.unscaledTime < _nextNamePrewarm) return;
            _nextNamePrewarm = Time.unscaledTime + 2f;
            try
            {
                Il2CppArrayBase<PlayerCharacter> players = UnityEngine.Object.FindObjectsOfType<PlayerCharacter>();
                if (players == null) return;
                foreach (PlayerCharacter p in players)
                {
                    if (p == null || p.gameObject == null) continue;
                    int key = PlayerKey(p);
                    // Players already cached are skipped, so each scan only resolves newcomers.
                    if (_nameCache.TryGetValue(key, out var cached) && !string.IsNullOrEmpty(cached)) continue;
                    string name = null;
                    try { name = CardGamesUtil.NameOf(p); } catch { }
                    // Only NameOf is tried here. The networking fallbacks are left to DisplayName
                    // on demand.
                    if (!string.IsNullOrEmpty(name)) _nameCache[key] = name.Trim();
                }
            }
            catch { }
        }

        // ════════════════════════════════════════════════════════════
        // 房主起局
        // ════════════════════════════════════════════════════════════

        internal static void ToggleClientHost()
        {
            // On the server IsLogicHost is already true through NetworkServer.active, so
            // ClientHost is forced off.
            if (NetworkServer.active)
            {
                ClientHost = false;
                Status = I18n.T("你是房主，直接点「发牌」即可", "You are the host, just click Deal");
                return;
            }
            // Each call flips client hosting. While it is on, StartGame and OnChat run the game
            // logic on this client, and WriteSign goes through CmdSendNewText.
            ClientHost = !ClientHost;
            Status = ClientHost
                ? "客户端主持已开：点「发牌」开一局（写牌走 CmdSendNewText）"
                : "已退出客户端主持";
            Note(Status);
            Log?.LogInfo("[斗地主] " + Status);
        }

        /// <summary>验证（任何时候可点，不开 Client Host）：对离自己最近的一块指示牌
        /// 直接调 CmdSendNewText 改字，看房里会不会更新。</summary>
        internal static void TestClientWrite()
        {
            try
            {
                if (NetworkServer.active)
                {
                    Status = I18n.T("你是房主，不需要测客户端改字", "You are the host, no need to test client text");
                    return;
                }
                Il2CppArrayBase<PeckEffectTextInput> signs = UnityEngine.Object.FindObjectsOfType<PeckEffectTextInput>();
                if (signs == null || signs.Length == 0)
                {
                    Status = I18n.T("场景里没有指示牌", "No sign prop in the scene");
                    return;
                }
                // 优先用自己附近的那一块
                Vector3 myPos = Vector3.zero; bool haveMe = false;
                // The local position is needed only to pick the nearest sign. Failure just leaves
                // haveMe false.
                try { PlayerCharacter me = _local(); if (me != null && me.transform != null) { myPos = me.transform.position; haveMe = true; } }
                catch { }
                PeckEffectTextInput pick = null; float best = float.MaxValue;
                foreach (PeckEffectTextInput s in signs)
                {
                    if (s == null || s.gameObject == null) continue;
                    // Squared distance avoids a square root and keeps the same ordering. Without a
                    // local position every distance is 0, so the first usable sign is taken and
                    // the loop stops.
                    float d = haveMe ? (s.transform.position - myPos).sqrMagnitude : 0f;
                    if (d < best) { best = d; pick = s; }
                    if (!haveMe) break;
                }
                if (pick == null) { Status = I18n.T("没找到可用指示牌", "No usable sign prop found"); return; }

                // The timestamp makes every test text different, so a change on the sign is
                // visible even after an earlier test.
                string text = "【客户端改字自测】" + DateTime.Now.ToString("HH:mm:ss");
                pick.CmdSendNewText(text, null);
                Status = "已发 CmdSendNewText：" + text + "（看牌子有没有变）";
                Note(Status);
                Log?.LogInfo("[斗地主] " + Status);
            }
            catch (Exception e)
            {
                Status = I18n.T("客户端改字失败：", "Client text write failed: ") + e.GetBaseException().Message;
                Log?.LogInfo("[斗地主] " + Status);
            }
        }

        /// <summary>本机玩家申请开局：发一条聊天「申请斗地主」给房主。</summary>
        internal static void RequestGame()
        {
            try
            {
                PlayerCharacter me = _local();
                PlayerNetworking net = me != null ? me.playerNetworking : null;
                if (net == null)
                {
                    Status = I18n.T("没找到本地玩家网络组件，请在聊天里手打：申请斗地主", "Local player network not found, type in chat: apply");
                    return;
                }
                // Sends the exact phrase that OnChat on the server matches as an application.
                net.CmdSendTextChatMessage("申请斗地主");
                Status = I18n.T("已发送斗地主申请，等房主在菜单里点「同意并开始」", "Request sent, wait for host to Accept");
                Log?.LogInfo("[斗地主] " + Status);
            }
            catch (Exception e)
            {
                Status = I18n.T("发送失败，请在聊天里手打：申请斗地主（", "Send failed, type in chat: apply (") + e.GetBaseException().Message + "）";
                Log?.LogInfo("[斗地主] " + Status);
            }
        }

        internal static void ApproveRequest()
        {
            // The name is copied before StartGame, because StartGame clears PendingRequest. The
            // note is written afterwards, so it survives the History.Clear inside StartGame.
            string who = PendingRequest;
            PendingRequest = "";
            StartGame();
            Note("房主同意了 " + who + " 的申请");
        }

        internal static void DenyRequest()
        {
            // Dropping the request only clears the pending name. No message goes back to the
            // requester.
            string who = PendingRequest;
            PendingRequest = "";
            Note("房主忽略了 " + who + " 的申请");
            Status = I18n.T("已忽略申请", "Request ignored");
        }

        internal static void StartGame()
        {
            // Non-hosts stop here, since only the logic host may hold state and write signs.
            if (!IsLogicHost)
            {
                Status = I18n.T("斗地主需要房主发起，或客户端点「我来主持（客户端改字）」", "Host needed to start, or client click I host");
                Log.LogInfo("[斗地主] " + Status);
                return;
            }
            // Both games read chat, so only one runs at a time. OnChat also yields to LiarBarTool.
            if (LiarBarTool.IsRunning)
            {
                Status = I18n.T("骗子酒馆还在进行，先点它的「结束 / 清空牌子」", "Liar's Bar is running, end it first");
                Log.LogInfo("[斗地主] " + Status);
                return;
            }

            // Zeroing the timer bypasses the 2-second throttle, so names resolve before the first
            // SeatName calls.
            _nextNamePrewarm = 0f;   // 开局前立即把全员昵称缓存起来
            PrewarmNames();

            History.Clear();
            PendingRequest = "";
            _seats.Clear();
            // Seats follow the order in which the scene search returns holders. The first
            // PlayerCount holders are seated and any extra holders are ignored.
            List<Seat> holders = FindSignHolders();
            int need = PlayerCount;
            if (holders.Count < need)
            {
                Status = I18n.T("需要 ", "Need ") + need + I18n.T(" 人各拿一块指示牌（当前 ", " sign holders needed (now ") + holders.Count + I18n.T(" 人拿着）", " holding)");
                Log.LogInfo("[斗地主] " + Status);
                return;
            }
            for (int i = 0; i < need; i++) _seats.Add(holders[i]);

            List<string> deck = BuildDeck();
            Shuffle(deck);
            // 3 人各 17 张（剩 3 张底牌）/ 4 人各 13 张（剩 2 张底牌）
            int per = need == 3 ? 17 : 13;
            int dealn = per * need;
            // 底牌先存起来：定下地主后并入地主手牌
            _bottom = (dealn < deck.Count) ? deck.GetRange(dealn, deck.Count - dealn) : new List<string>();
            _landlordSeat = -1;
            _turn = -1;
            _hasLast = false;
            _lastSeat = -1;
            _lastText = "";
            // Clearing the last-play fields here means a previous game's trick can't leak into the
            // first lead.
            _lastPat = default;
            _called = new bool[need];
            _firstCaller = -1;
            _robShownSec = -1;
            _redealDone = false;

            // Seat i gets the deck slice from i × per up to i × per + per − 1. With 3 players,
            // seat 1 gets cards 17..33.
            for (int i = 0; i < need; i++)
            {
                List<string> hand = deck.GetRange(i * per, per);
                // Sorting by CompareCard orders the hand by rank and then by suit string, which
                // keeps signs readable and makes AddByRank take the lowest-suit card first.
                hand.Sort(CompareCard);
                var seat = _seats[i];
                // Seat is a struct, so the indexer returns a copy. The modified copy has to be
                // stored back, or the list entry keeps a null hand.
                seat.hand = hand;
                _seats[i] = seat;
            }

            // Mode 3 leaves _landlordSeat at -1 and goes through bidding. The other modes pick a
            // landlord right away and start play.
            if ((LandlordEntry != null ? LandlordEntry.Value : 2) == 3)
            {
                // 经典：轮流叫地主 + 抢地主
                _phase = Phase.Bidding;
                // Bidding starts at the host's own seat, or at seat 0 when the host is not seated.
                _bidStart = HostSeat();
                _bidSeat = _bidStart;
                _bidCount = 0;
                ShowBid();
                Status = I18n.T("经典叫地主：轮到 ", "Classic bidding: ") + SeatName(_bidSeat) + I18n.T("（聊天输入 叫地主 / 不叫）", " (chat: bid / pass)");
                Note(I18n.T("房主发牌（", "Host dealt (") + need + " 人），开始轮流叫地主");
                Log.LogInfo("[斗地主] 开始轮流叫地主，从 " + SeatName(_bidStart) + " 起；地主方式=" + LandlordModeName());
                return;
            }

            // PickLandlord has to run before BeginPlay, which merges the bottom cards into
            // _landlordSeat's hand.
            _landlordSeat = PickLandlord(need);
            BeginPlay();
            Status = I18n.T("已发牌：", "Dealt: ") + need + I18n.T(" 人，地主=", " players, landlord=") + SeatName(_landlordSeat) + I18n.T("；轮到 ", "; now ") + SeatName(_turn) + I18n.T(" 出牌", " to play");
            Note("房主发牌；地主=" + SeatName(_landlordSeat));
            Log.LogInfo("[斗地主] " + Status + " 地主方式=" + LandlordModeName());
        }

        // 定下地主 → 出牌阶段（把底牌并入地主手牌，出牌轮先到地主）
        private static void BeginPlay()
        {
            // The guard keeps an invalid landlord index from throwing. The bottom is then
            // discarded below without being dealt.
            if (_bottom != null && _bottom.Count > 0 && _landlordSeat >= 0 && _landlordSeat < _seats.Count)
            {
                var ld = _seats[_landlordSeat];
                if (ld.hand != null)
                {
                    ld.hand.AddRange(_bottom);
                    // The hand is sorted again after the merge so the bottom cards sit in rank
                    // order.
                    ld.hand.Sort(CompareCard);
                    _seats[_landlordSeat] = ld;
                }
            }
            // Emptying the bottom means a repeated BeginPlay can't add the cards a second time.
            _bottom = new List<string>();
            // The landlord always leads the first trick.
            _turn = _landlordSeat;
            _hasLast = false;
            _lastSeat = -1;
            _lastText = "";
            _lastPat = default;
            _phase = Phase.Playing;
            // Writes every hand with the role tag and the 【到你了】 marker for the landlord.
            MarkTurn();
        }

        /// <summary>
        /// Returns the local player's seat, or 0 when the host holds no sign. Both bidding start
        /// and the no-bid fallback use it.
        /// </summary>
        private static int HostSeat()
        {
            PlayerCharacter me = _local();
            for (int i = 0; i < _seats.Count; i++)
                if (me != null && _seats[i].player == me) return i;
            return 0;
        }

        // 每个人看到「叫（抢）地主 / 不叫 + 自己的手牌」
        private static void ShowBid()
        {
            // Each sign shows only its holder's hand. Only the current bidder gets the prompt, and
            // the others see who is bidding.
            for (int i = 0; i < _seats.Count; i++)
            {
                Seat s = _seats[i];
                // Signs that were destroyed, or seats without a hand, are skipped instead of
                // throwing.
                if (s.sign == null || s.sign.gameObject == null || s.hand == null) continue;
                string tail = i == _bidSeat ? "\n【到你了】叫地主？聊天输入：叫地主 / 不叫"
                                            : "\n等待 " + SeatName(_bidSeat) + " 叫地主…";
                WriteSign(s.sign, Join(s.hand) + tail);
            }
        }

        private static void ShowRob()
        {
            for (int i = 0; i < _seats.Count; i++)
            {
                Seat s = _seats[i];
                if (s.sign == null || s.sign.gameObject == null || s.hand == null) continue;
                // Seats that passed get the rob prompt. Seats that bid, including the tentative
                // landlord, are told they can't rob.
                string tail = (_called != null && i < _called.Length && !_called[i])
                    ? "\n可抢地主：聊天输入「抢地主」"
                    : "\n已叫过地主，不能抢";
                WriteSign(s.sign, Join(s.hand) + tail);
            }
        }

        private static void FinishBid()
        {
            // True only when every seat bid. Then the first caller takes the landlord seat with no
            // robbing window.
            bool all = true;
            for (int i = 0; i < _seats.Count; i++)
                if (_called == null || i >= _called.Length || !_called[i]) { all = false; break; }

            // Nobody bid. The first time, the deal is redone. The second time, the host seat
            // becomes landlord.
            if (_firstCaller < 0)
            {
                if (!_redealDone)
                {
                    _redealDone = true;
                    Note("全都不叫地主，自动重发一次");
                    Redeal();
                    Log?.LogInfo("[斗地主] " + Status);
                }
                else
                {
                    _landlordSeat = HostSeat();
                    BeginPlay();
                    Status = I18n.T("重发后仍没人叫地主，默认 ", "No bids after redeal, default ") + SeatName(_landlordSeat) + I18n.T(" 当地主；开始出牌", " as landlord; start playing");
                    Note("重发后无人叫地主；地主=" + SeatName(_landlordSeat));
                    Log?.LogInfo("[斗地主] " + Status);
                }
                return;
            }

            // A mixed result opens robbing. With 3 seats where seat 1 bids and seats 0 and 2 pass,
            // seat 1 becomes tentative landlord and seats 0 or 2 may rob within 15 seconds.
            if (all)
            {
                _landlordSeat = _firstCaller;
                BeginPlay();
                Status = I18n.T("全员叫地主，第一位 ", "All bid, first ") + SeatName(_firstCaller) + I18n.T(" 当地主；开始出牌", " as landlord; start playing");
                Note("全员叫地主；地主=" + SeatName(_landlordSeat));
                Log?.LogInfo("[斗地主] " + Status);
            }
            else
            {
                // 有人不叫 → 进入抢地主窗口（15 秒）
                _landlordSeat = _firstCaller; // 临时地主
                _phase = Phase.Robbing;
                _robUntil = Time.unscaledTime + 15f;
                _robShownSec = -1;
                ShowRob();
                Status = I18n.T("抢地主：暂定地主 ", "Robbing: tentative landlord ") + SeatName(_landlordSeat) + I18n.T("；没叫地主的人可发「抢地主」（15 秒）", "; non-bidders can chat rob (15s)");
                Note("暂定地主=" + SeatName(_landlordSeat) + "，开放抢地主");
                Log?.LogInfo("[斗地主] " + Status);
            }
        }

        // 全不叫地主 → 自动重发（重新洗牌发牌，从原起始座位重新叫）
        private static void Redeal()
        {
            // Repeats StartGame's deal with the same seats and bid start. _redealDone is left set,
            // so a later round where everyone passes won't redeal again.
            int need = _seats.Count;
            if (need == 0) return;
            int per = need == 3 ? 17 : 13;
            List<string> deck = BuildDeck();
            Shuffle(deck);
            int dealn = per * need;
            _bottom = (dealn < deck.Count) ? deck.GetRange(dealn, deck.Count - dealn) : new List<string>();

            for (int i = 0; i < need; i++)
            {
                List<string> hand = deck.GetRange(i * per, per);
                hand.Sort(CompareCard);
                var seat = _seats[i];
                seat.hand = hand;
                _seats[i] = seat;
            }
            _landlordSeat = -1;
            _turn = -1;
            _hasLast = false;
            _lastSeat = -1;
            _lastText = "";
            _lastPat = default;
            _called = new bool[need];
            _firstCaller = -1;
            _bidCount = 0;
            _robShownSec = -1;
            // Bidding restarts from the original starting seat, not from whoever spoke last.
            _bidSeat = _bidStart;
            _phase = Phase.Bidding;
            ShowBid();
            Status = I18n.T("全不叫，已自动重发一次；轮到 ", "All passed, redealt once; now ") + SeatName(_bidSeat) + I18n.T(" 叫地主", " to bid");
        }

        // 抢地主到点 → 结算
        internal static void SkipRob()
        {
            // Only acts during robbing, so calls in other phases do nothing. Tick calls it when
            // the countdown reaches 0, and the tentative landlord keeps the seat.
            if (_phase == Phase.Robbing)
                SettleLandlord("抢地主结束，地主=" + SeatName(_landlordSeat));
        }

        private static void SettleLandlord(string why)
        {
            // BeginPlay merges the bottom into _landlordSeat, so callers set that seat before
            // calling this.
            BeginPlay();
            Status = why + I18n.T("；轮到 ", "; now ") + SeatName(_turn) + " 出牌（看牌面上的【到你了】）";
            Note("最终地主=" + SeatName(_landlordSeat));
            Log?.LogInfo("[斗地主] " + Status);
        }

        // 规范化聊天文字：去首尾空白、小写、去掉空格
        private static string Normalize(string s)
        {
            // Applies null-safe trimming and invariant lowercasing, then removes ordinary spaces,
            // so " 叫 地主 " matches 叫地主. Only U+0020 is removed, not other whitespace.
            return (s ?? "").Trim().ToLowerInvariant().Replace(" ", "");
        }

        internal static void EndGame()
        {
            // Every sign is blanked before the seats are dropped. Afterwards no seat list points
            // to them.
            for (int i = 0; i < _seats.Count; i++) WriteSign(_seats[i].sign, "");
            _seats.Clear();
            _landlordSeat = -1;
            _turn = -1;
            _hasLast = false;
            _lastSeat = -1;
            _lastText = "";
            _lastPat = default;
            // The phase returns to Playing, and IsRunning is false because _seats is empty.
            // _rotate is kept so rotation continues into the next game, and StartGame resets
            // _redealDone.
            _phase = Phase.Playing;
            _bidSeat = -1;
            _bidStart = -1;
            _bidCount = 0;
            _firstCaller = -1;
            _called = null;
            _bottom = new List<string>();
            _robShownSec = -1;
            Status = I18n.T("已结束", "Ended");
        }

        // 本地玩家此刻看向哪里：优先用玩家摄像机方向，取不到时用玩家朝向。
        private static Camera _cam;
        private static Vector3 ViewForward(PlayerCharacter me)
        {
            // The camera lookup runs once and is cached in _cam. Later calls reuse it until Unity
            // reports the object as null.
            if (_cam == null)
            {
                try
                {
                    PlayerCameraReferences refs = UnityEngine.Object.FindObjectOfType<PlayerCameraReferences>();
                    if (refs != null && refs.playerCamera != null) _cam = refs.playerCamera;
                }
                catch { }
                // Falls back to the main camera when no player camera reference is found.
                if (_cam == null) _cam = Camera.main;
            }
            if (_cam != null) return _cam.transform.forward;
            // With no camera at all, it uses the player's facing direction, or world forward when
            // there is no player.
            return me != null ? me.transform.forward : Vector3.forward;
        }

        // ── LateUpdate 里把本机手持指示牌转向视线方向 ──
        internal static void TickLate()
        {
            try
            {
                PlayerCharacter me = _local();
                // Only the local player's held prop is turned. Other players' signs are left to
                // their own clients.
                if (me == null || me.hands == null) return;
                Prop held = me.hands.heldProp;
                if (held == null || held.gameObject == null) return;
                string n = held.gameObject.name;
                string low = n != null ? n.ToLowerInvariant() : "";
                // Uses the same name filter as FindSignHolders: signprop objects count, permo ones
                // don't.
                if (!(low.Contains("signprop") && !low.Contains("permo"))) return;
                // Dropping the vertical component keeps the sign upright while it turns with the
                // view yaw.
                Vector3 f = ViewForward(me); f.y = 0f;
                // Looking straight up or down leaves a near-zero horizontal vector, which can't be
                // normalized. The body facing is used instead.
                if (f.sqrMagnitude < 1e-4f) f = me.transform.forward; // 看正上/正下时玩家朝向兜底
                f.Normalize();
                // Aims the sign's forward axis opposite the flattened view direction, back toward
                // the player. This runs in LateUpdate so it applies after other updates that
                // frame.
                held.transform.rotation = Quaternion.LookRotation(-f, Vector3.up);
            }
            catch { }
        }

        internal static void Tick()
        {
            // The name scan is throttled inside PrewarmNames, so calling it every frame is cheap.
            try { PrewarmNames(); }
            catch { }
            try
            {
                if (_phase == Phase.Robbing)
                {
                    // The remaining time is rounded up, so 14.2 seconds shows as 15. Settlement
                    // happens once it reaches 0 or less.
                    int sec = Mathf.CeilToInt(_robUntil - Time.unscaledTime);
                    if (sec <= 0) SkipRob();
                    else if (sec != _robShownSec)
                    {
                        _robShownSec = sec;
                        Status = I18n.T("抢地主：", "Robbing: ") + sec + I18n.T(" 秒内，没叫地主的人可发「抢地主」；暂定地主 ", "s left, non-bidders can chat rob; tentative landlord ") + SeatName(_landlordSeat);
                    }
                }
            }
            catch { }
        }

        // 按配置的地主方式选地主
        private static int PickLandlord(int need)
        {
            int mode = LandlordEntry != null ? LandlordEntry.Value : 2;
            switch (mode)
            {
                // The host takes the landlord seat, or seat 0 when the host isn't seated.
                case 0: // 房主选：房主当地主
                    {
                        PlayerCharacter me = _local();
                        for (int i = 0; i < need; i++)
                            if (me != null && _seats[i].player == me) return i;
                        return 0;
                    }
                // _rotate advances before use, so the first game after load gives seat 1, since (0
                // + 1) % 3 = 1. The modulo keeps the result in range when the player count changes
                // between games.
                case 1: // 轮流
                    _rotate = (_rotate + 1) % need;
                    return _rotate;
                // The integer overload excludes the upper bound, so the result is a seat index
                // from 0 to need − 1.
                default: // 随机
                    return UnityEngine.Random.Range(0, need);
            }
        }

        /// <summary>
        /// Describes the mode in log lines only. Any value other than 0, 1 or 2 is reported as
        /// classic.
        /// </summary>
        private static string LandlordModeName()
        {
            switch (LandlordEntry != null ? LandlordEntry.Value : 2)
            {
                case 0: return "房主选";
                case 1: return "轮流";
                case 2: return "随机";
                default: return "经典(轮流叫地主+抢地主)";
            }
        }

        private static string SeatName(int i)
        {
            // Returns ? for -1 or a stale index. A seat with a null player falls through to 座位
            // plus its index.
            if (i < 0 || i >= _seats.Count) return "?";
            try
            {
                PlayerCharacter p = _seats[i].player;
                if (p != null) return DisplayName(p);
            }
            catch { }
            return "座位" + i;
        }

        /// <summary>
        /// A value type held in a List, so changing a field needs read, modify and write-back. hand
        /// is a reference, though, so removing cards from it in OnChat updates the stored seat
        /// directly.
        /// </summary>
        private struct Seat
        {
            public Prop sign;
            public PlayerCharacter player;
            public List<string> hand;
        }

        // 拿着指示牌的人（exclusiveHolder）；只收 signProp 系列（排除 permo 商店牌子）
        private static List<Seat> FindSignHolders()
        {
            var list = new List<Seat>();
            try
            {
                Il2CppArrayBase<Prop> props = UnityEngine.Object.FindObjectsOfType<Prop>();
                if (props != null)
                {
                    for (int i = 0; i < props.Length; i++)
                    {
                        Prop p = props[i];
                        if (p == null || p.gameObject == null) continue;
                        string n = p.gameObject.name;
                        if (string.IsNullOrEmpty(n)) continue;
                        string low = n.ToLowerInvariant();
                        // Keeps only signprop objects and excludes permo ones. Names are
                        // lowercased first, so matching ignores case.
                        if (!low.Contains("signprop") || low.Contains("permo")) continue;
                        PlayerCharacter holder = null;
                        // Only props with an exclusive holder count. Loose signs on the ground are
                        // skipped.
                        try { holder = p.exclusiveHolder; } catch { }
                        if (holder == null) continue;
                        list.Add(new Seat { sign = p, player = holder });
                    }
                }
            }
            catch (Exception e) { Log?.LogInfo("[斗地主] 找牌异常：" + e.GetBaseException().Message); }
            return list;
        }

        private static void WriteSign(Prop sign, string text)
        {
            if (sign == null || sign.gameObject == null) return;
            try
            {
                PeckEffectTextInput tin = sign.GetComponent<PeckEffectTextInput>();
                if (tin != null)
                {
                    string toSend = text ?? "";
                    // The server sets the text directly. A client host sends CmdSendNewText with a
                    // null second argument, the same call TestClientWrite uses.
                    if (NetworkServer.active)
                        tin.ServerSetText(toSend, "斗地主");
                    else
                        tin.CmdSendNewText(toSend, null);
                }
                else
                {
                    // A sign without the text component is logged and left unchanged.
                    Log?.LogInfo("[斗地主] 这块指示牌没有 PeckEffectTextInput：" + sign.gameObject.name);
                }
            }
            catch (Exception e) { Log?.LogInfo("[斗地主] 写牌异常：" + e.GetBaseException().Message); }
        }

        // 更新每人手牌上的【到你了】标记 + 上一手展示
        private static void MarkTurn()
        {
            // The text shown as the previous play, with a placeholder when the current player
            // leads.
            string lastShown = _hasLast ? _lastText : "无（本轮先手）";
            for (int i = 0; i < _seats.Count; i++)
            {
                Seat s = _seats[i];
                if (s.sign == null || s.sign.gameObject == null || s.hand == null) continue;
                // The landlord seat gets 地主 and every other seat gets 农民. Only the seat whose turn
                // it is gets the 【到你了】 marker.
                string tag = i == _landlordSeat ? "地主 " : "农民 ";
                string turn = i == _turn ? "\n【到你了】" : "";
                WriteSign(s.sign, tag + Join(s.hand) + turn + "\n上一手:" + lastShown);
            }
        }

        // 一方出完牌 → 每块牌子都写上「胜利/失败 + 最后一手 + 胜者」并结束本局
        private static void SettleWin(int winnerSeat)
        {
            // The winner is the side of whoever emptied their hand. A farmer going out wins for
            // all farmers.
            bool landlordWin = winnerSeat == _landlordSeat;
            string winRole = landlordWin ? "地主" : "农民";
            string loseRole = landlordWin ? "农民" : "地主";
            string summary = "\n最后一手:" + (_hasLast ? _lastText : "无") + "\n胜者:" + SeatName(winnerSeat) + " 出完牌";
            // 统计胜负人数，逐个座位写「胜利/失败」结果
            int winN = 0, loseN = 0;
            for (int i = 0; i < _seats.Count; i++)
            {
                // When the landlord wins, only that seat is a winner. When a farmer wins, every
                // non-landlord seat is. With 3 players and a farmer winning, winN = 2 and loseN =
                // 1.
                bool win = landlordWin ? (i == _landlordSeat) : (i != _landlordSeat);
                if (win) winN++; else loseN++;

                // Every banner starts with 【胜利】 or 【失败】. TickClientResult recognizes results by
                // these exact prefixes.
                string banner = win ? "【胜利】" + winRole + "胜！" : "【失败】" + loseRole + "失败 · " + winRole + "获胜";
                WriteSign(_seats[i].sign, banner + summary);
            }
            _turn = -1;
            // Over makes OnChat ignore moves. The seats are kept, so the result stays on the signs
            // until EndGame blanks them.
            _phase = Phase.Over;
            string winnerName = SeatName(winnerSeat);
            Status = winRole + "胜！胜者:" + winnerName + "；结果已同步所有人（胜方 " + winN + " 人 / 败方 " + loseN + " 人）";
            Note(winnerName + " 出了 " + _lastText);
            Note(winRole + "获胜，结果已同步所有人的指示牌");
            Log?.LogInfo("[斗地主] " + Status);
        }

        // 客户端收结果：自己扫牌子读 networkedText
        internal static void TickClientResult()
        {
            try
            {
                // The server already knows the result from SettleWin. Only clients read it back
                // off the signs.
                if (NetworkServer.active) return;
                if (Time.unscaledTime < _nextResultScan) return;
                // Scans at most every half second of unscaled time, because FindObjectsOfType
                // walks the whole scene.
                _nextResultScan = Time.unscaledTime + 0.5f;

                Il2CppArrayBase<PeckEffectTextInput> all = UnityEngine.Object.FindObjectsOfType<PeckEffectTextInput>();
                if (all == null) return;

                Prop heldProp = null;
                try
                {
                    PlayerCharacter me = _local();
                    if (me != null && me.hands != null) heldProp = me.hands.heldProp;
                }
                catch { }

                string anyWin = null, anyLose = null, mine = null;
                for (int i = 0; i < all.Length; i++)
                {
                    PeckEffectTextInput t = all[i];
                    if (t == null || t.gameObject == null) continue;
                    string txt = null;
                    try { txt = t.NetworknetworkedText; } catch { }
                    if (string.IsNullOrEmpty(txt)) continue;
                    bool isWin = txt.StartsWith("【胜利】");
                    bool isLose = txt.StartsWith("【失败】");
                    if (!isWin && !isLose) continue;
                    // 胜负两方的结果都收
                    if (isWin && anyWin == null) anyWin = txt;
                    if (isLose && anyLose == null) anyLose = txt;
                    try
                    {
                        // Marks the banner on the sign this player holds, so the status can show
                        // their personal win or loss.
                        if (heldProp != null && t.gameObject == heldProp.gameObject) mine = txt;
                    }
                    catch { }
                }
                if (anyWin == null && anyLose == null) { _lastClientResult = ""; return; }

                // Only the first line, the banner itself, is compared and shown. The summary lines
                // below it are dropped.
                string firstLine = (anyWin ?? anyLose).Split('\n')[0];
                // The same result seen on the next scan is ignored, so Status and History are
                // written once per game.
                if (firstLine == _lastClientResult) return;
                _lastClientResult = firstLine;

                string mineLine = mine != null ? mine.Split('\n')[0] : null;
                Status = mineLine != null ? mineLine + "（你手里的牌子）" : firstLine + "（本局结果）";
                Note(firstLine + "（客户端同步）");
                Log?.LogInfo("[斗地主] 客户端收到结算：" + firstLine);
            }
            catch { }
        }

        // ════════════════════════════════════════════════════════════
        // 出牌（走聊天，房主推进）
        // ════════════════════════════════════════════════════════════

        internal static void OnChat(PlayerCharacter sender, string text)
        {
            try
            {
                // Chat with no sender or no text is dropped before any matching.
                if (sender == null || string.IsNullOrEmpty(text)) return;
                if (LiarBarTool.IsRunning) return; // 骗子酒馆在用聊天时斗地主让路
                string n = Normalize(text);

                // Application phrases are checked before the seat lookup, so a player without a
                // sign can still ask the host.
                if (n == "申请斗地主" || n == "申请开局" || n == "申请")
                {
                    // Only the real server takes applications. A client host does not.
                    if (!NetworkServer.active) return; // 申请只给房主处理
                    PendingRequest = DisplayName(sender);
                    Note(PendingRequest + " 申请斗地主");
                    Status = PendingRequest + " 申请斗地主：点「同意并开始」即可发牌";
                    Log?.LogInfo("[斗地主] " + Status);
                    return;
                }

                // Beyond applications, only the logic host with seated players reacts. Chat from
                // anyone not seated is ignored below.
                if (!IsLogicHost || _seats.Count == 0) return;
                int idx = -1;
                for (int i = 0; i < _seats.Count; i++) if (_seats[i].player == sender) { idx = i; break; }
                if (idx < 0) return;

                // 叫/抢地主阶段
                if (_phase == Phase.Bidding) { OnBidChat(idx, text); return; }
                if (_phase == Phase.Robbing) { OnRobChat(idx, text); return; }
                if (_phase == Phase.Over) return;

                if (idx != _turn)
                {
                    Log?.LogInfo("[斗地主] " + SeatName(idx) + " 还没轮到（当前 " + SeatName(_turn) + "）");
                    return;
                }

                // Passing is refused to the leader, who has no play to answer.
                if (IsPass(text))
                {
                    if (!_hasLast || _lastSeat == idx)
                    {
                        Status = SeatName(idx) + " 是本轮先手，不能过";
                        Log?.LogInfo("[斗地主] " + Status);
                        return;
                    }
                    int nxt = (idx + 1) % _seats.Count;
                    // When the next seat is the one whose play stands, everyone else has passed.
                    // The trick is cleared and that seat leads again. With 3 seats, seat 0 plays,
                    // seats 1 and 2 pass, and seat 0 leads fresh.
                    if (nxt == _lastSeat)
                    {
                        _hasLast = false;
                        _lastSeat = -1;
                        _lastText = "";
                        _lastPat = default;
                        Status = I18n.T("其他人全过，轮到 ", "All others passed, now ") + SeatName(nxt) + I18n.T(" 重新出牌", " to play again");
                    }
                    else
                    {
                        Status = SeatName(idx) + " 过，轮到 " + SeatName(nxt) + "（要压 " + _lastText + "）";
                    }
                    _turn = nxt;
                    Note(SeatName(idx) + " 过");
                    MarkTurn();
                    Log?.LogInfo("[斗地主] " + Status);
                    return;
                }

                string err;
                // An empty result with no error means no token looked like cards. Ordinary chat
                // from a seated player is then ignored silently.
                List<string> play = ParseCards(text, _seats[idx].hand, out err);
                if (play.Count == 0)
                {
                    if (!string.IsNullOrEmpty(err))
                    {
                        Status = err;
                        Note(SeatName(idx) + " " + err);
                        Log?.LogInfo("[斗地主] " + Status);
                    }
                    return;
                }

                Pattern pat = Eval(play);
                if (pat.kind == PatKind.Invalid)
                {
                    Status = I18n.T("不是合法牌型：", "Invalid combo: ") + text;
                    Note(SeatName(idx) + " 牌型无效：" + text);
                    Log?.LogInfo("[斗地主] " + Status);
                    return;
                }
                // Beats compares against _lastPat, so leading always succeeds once the pattern is
                // valid.
                if (!Beats(pat))
                {
                    Status = I18n.T("压不过上一手 ", "Cannot beat last play ") + _lastText + "（" + PatternName(_lastPat) + "）";
                    Note(SeatName(idx) + " 压不过：" + text);
                    Log?.LogInfo("[斗地主] " + Status);
                    return;
                }

                // 出牌：从手里扣掉（先检查都在手里）
                List<string> hand = _seats[idx].hand;
                if (hand == null) return;
                // Checks on a copy so that a failure leaves the real hand untouched. This matters
                // because suited tokens from ParseCards are not checked against the hand.
                List<string> tmp = new List<string>(hand);
                for (int i = 0; i < play.Count; i++)
                {
                    if (!tmp.Remove(play[i]))
                    {
                        Status = SeatName(idx) + " 手里没有 " + play[i];
                        Log?.LogInfo("[斗地主] " + Status);
                        return;
                    }
                }
                // The check above passed, so every card removed here is known to be present.
                for (int i = 0; i < play.Count; i++) hand.Remove(play[i]);

                _lastPat = pat;
                _hasLast = true;
                _lastSeat = idx;
                // Records the play as the new pattern to beat, with the current seat as its owner.
                _lastText = Join(play) + "（" + PatternName(pat) + "）";

                // Emptying the hand ends the game right away. There is no turn advance or
                // MarkTurn, since SettleWin writes every sign.
                if (hand.Count == 0)
                {
                    SettleWin(idx);
                    return;
                }

                // The turn passes to the next seat in seat order, wrapping to 0 after the last
                // seat.
                _turn = (idx + 1) % _seats.Count;
                Note(SeatName(idx) + " 出了 " + _lastText);
                MarkTurn();
                Status = SeatName(idx) + " 出 " + _lastText + I18n.T("；轮到 ", "; now ") + SeatName(_turn);
                Log?.LogInfo("[斗地主] " + Status);
            }
            catch (Exception e)
            {
                Log?.LogInfo("[斗地主] 出牌异常：" + e.GetBaseException().Message);
            }
        }

        // 叫地主阶段（轮流）：叫地主 / 不叫
        private static void OnBidChat(int idx, string text)
        {
            // Messages from anyone but the current bidder are ignored. Unrecognised words from the
            // bidder are ignored too.
            if (idx != _bidSeat) return;
            string n = Normalize(text);
            bool bid;
            // Accepted bid words are 叫地主, 叫, 1 and 要. Pass words include 不叫, 不要, 0 and pass.
            if (n == "叫地主" || n == "叫" || n == "1" || n == "要") bid = true;
            else if (n == "不叫" || n == "不要" || n == "不" || n == "0" || n == "过" || n == "pass") bid = false;
            else return;

            // The length check guards against a seat index beyond the array built for this game.
            if (_called != null && idx < _called.Length) _called[idx] = bid;
            // Only the first bid counts for _firstCaller. Later bidders just mark _called.
            if (bid && _firstCaller < 0) _firstCaller = idx;
            Note(SeatName(idx) + (bid ? I18n.T(" 叫地主", " to bid") : " 不叫"));
            Log?.LogInfo("[斗地主] " + SeatName(idx) + (bid ? I18n.T(" 叫地主", " to bid") : " 不叫"));

            _bidCount++;
            if (_bidCount >= _seats.Count)
            {
                FinishBid();
                return;
            }
            // The next bidder comes from the count, not the speaker, so the order stays fixed from
            // _bidStart.
            _bidSeat = (_bidStart + _bidCount) % _seats.Count;
            ShowBid();
            Status = I18n.T("经典叫地主：轮到 ", "Classic bidding: ") + SeatName(_bidSeat) + I18n.T("（聊天输入 叫地主 / 不叫）", " (chat: bid / pass)");
        }

        // 抢地主阶段：没叫过地主的人发「抢地主」即成功
        private static void OnRobChat(int idx, string text)
        {
            // Seats that bid can't rob, which includes the tentative landlord.
            if (_called != null && idx < _called.Length && _called[idx]) return;
            string n = Normalize(text);
            // The first non-bidder to send 抢地主 or 抢 wins immediately. There is no counter-robbing.
            if (n != "抢地主" && n != "抢") return;
            _landlordSeat = idx;
            Note(SeatName(idx) + " 抢地主成功");
            SettleLandlord("抢地主成功：" + SeatName(idx) + " 当地主");
        }

        // ════════════════════════════════════════════════════════════
        // 牌型判定
        // ════════════════════════════════════════════════════════════

        private static bool IsPass(string s)
        {
            // Trims and lowercases but keeps inner spaces, unlike Normalize. 不要 passes here, while
            // in bidding it means declining.
            if (string.IsNullOrEmpty(s)) return false;
            string n = s.Trim().ToLowerInvariant();
            return n == "过" || n == "过牌" || n == "不出" || n == "不要" || n == "pass" || n == "p";
        }

        /// <summary>
        /// The order matters. Leading accepts anything valid. A rocket beats everything and can't
        /// be beaten. A bomb beats any non-bomb. Otherwise kind, len and count must all match and
        /// the main rank must be higher. A pair of 7s beats a pair of 5s. A bomb of 3s beats a
        /// straight. 45678 beats 34567, but a 6-card straight can't answer a 5-card one.
        /// </summary>
        private static bool Beats(Pattern a)
        {
            if (a.kind == PatKind.Invalid) return false;
            if (!_hasLast || _lastSeat < 0) return true;
            if (a.kind == PatKind.Rocket) return true;
            if (_lastPat.kind == PatKind.Rocket) return false;
            if (a.kind == PatKind.Bomb && _lastPat.kind != PatKind.Bomb) return true;
            if (_lastPat.kind == PatKind.Bomb && a.kind != PatKind.Bomb) return false;
            if (a.kind != _lastPat.kind || a.len != _lastPat.len || a.count != _lastPat.count) return false;
            return a.main > _lastPat.main;
        }

        private static Pattern Eval(List<string> cards)
        {
            // Invalid results still carry the card count.
            var inv = new Pattern { kind = PatKind.Invalid, main = 0, len = 0, count = cards.Count };
            int n = cards.Count;
            if (n == 0) return inv;

            int[] ranks = new int[n];
            for (int i = 0; i < n; i++)
            {
                // Any card string that RankIndex can't map returns Invalid at once.
                ranks[i] = RankIndex(cards[i]);
                if (ranks[i] <= 0) return inv;
            }
            // Sorting puts the jokers (16 and 17) last, which the rocket test depends on.
            Array.Sort(ranks);
            var cnt = new Dictionary<int, int>();
            for (int i = 0; i < n; i++)
            {
                if (!cnt.ContainsKey(ranks[i])) cnt[ranks[i]] = 0;
                cnt[ranks[i]]++;
            }

            if (n == 2 && ranks[0] == 16 && ranks[1] == 17)
                return new Pattern { kind = PatKind.Rocket, main = 17, len = 1, count = 2 };
            // Four cards of one rank form a bomb, with its rank as main.
            if (n == 4 && cnt.Count == 1)
                return new Pattern { kind = PatKind.Bomb, main = ranks[0], len = 1, count = 4 };

            switch (n)
            {
                case 1: return new Pattern { kind = PatKind.Single, main = ranks[0], len = 1, count = 1 };
                case 2:
                    if (cnt.Count == 1) return new Pattern { kind = PatKind.Pair, main = ranks[0], len = 1, count = 2 };
                    break;
            }
            if (n == 3 && cnt.Count == 1) return new Pattern { kind = PatKind.Triple, main = ranks[0], len = 1, count = 3 };

            // 三带一 / 三带二
            if (n == 4 || n == 5)
            {
                // Four or five cards over two ranks with one triple are a triple with a single or
                // a pair. Five cards split 4 + 1 have no count of 3 and fall through.
                if (cnt.Count == 2)
                {
                    foreach (var kv in cnt)
                        if (kv.Value == 3) return new Pattern { kind = n == 4 ? PatKind.TripleSingle : PatKind.TriplePair, main = kv.Key, len = 1, count = n };
                }
            }

            // Straights, pair chains and planes all exclude 2s and jokers through the key ≤ 14
            // check.
            if (n >= 5 && IsStraight(cnt, out int smain, out int slen))
                return new Pattern { kind = PatKind.Straight, main = smain, len = slen, count = n };
            if (n >= 6 && n % 2 == 0 && IsMultiStraight(cnt, 2, out smain, out slen))
                return new Pattern { kind = PatKind.PairStraight, main = smain, len = slen, count = n };
            if (n >= 6 && n % 3 == 0 && IsMultiStraight(cnt, 3, out smain, out slen))
                return new Pattern { kind = PatKind.Plane, main = smain, len = slen, count = n };

            // Planes with wings are tried before four-with-two. 33334444 comes out as PlaneSingle
            // (main 3, len 2), not as four-with-two.
            var plane = EvalPlaneWings(cnt, n);
            if (plane.kind != PatKind.Invalid) return plane;

            // Four of a kind plus two extra cards is FourTwoSingle, whether the extras are a pair
            // or two singles. Eight cards with exactly two pairs is FourTwoPair. 5555 + 3 + 8
            // gives main 5.
            foreach (var kv in cnt)
            {
                if (kv.Value != 4) continue;
                var rest = new Dictionary<int, int>(cnt);
                rest.Remove(kv.Key);
                int restn = 0;
                foreach (var r in rest) restn += r.Value;
                if (restn == 2) return new Pattern { kind = PatKind.FourTwoSingle, main = kv.Key, len = 1, count = 6 };
                if (restn == 4 && rest.Count == 2)
                {
                    bool ok = true;
                    foreach (var r in rest) if (r.Value != 2) ok = false;
                    if (ok) return new Pattern { kind = PatKind.FourTwoPair, main = kv.Key, len = 1, count = 8 };
                }
            }
            return inv;
        }

        private static bool IsStraight(Dictionary<int, int> cnt, out int main, out int len)
        {
            main = 0; len = 0;
            // Needs at least 5 distinct ranks, each once and none above A, spanning max − min =
            // distinct − 1. 10 J Q K A maps to 10..14, and 14 − 10 = 4.
            if (cnt.Count < 5) return false;
            int mn = int.MaxValue, mx = int.MinValue;
            foreach (var kv in cnt)
            {
                if (kv.Value != 1 || kv.Key > 14) return false;
                if (kv.Key < mn) mn = kv.Key;
                if (kv.Key > mx) mx = kv.Key;
            }
            if (mx - mn != cnt.Count - 1) return false;
            main = mn; len = cnt.Count; return true;
        }

        private static bool IsMultiStraight(Dictionary<int, int> cnt, int group, out int main, out int len)
        {
            main = 0; len = 0;
            // Pair chains need 3 ranks and plane bodies need 2, each rank held exactly group
            // times. 334455 gives main 3, len 3, count 6.
            if (cnt.Count < (group == 2 ? 3 : 2)) return false;
            int mn = int.MaxValue, mx = int.MinValue;
            foreach (var kv in cnt)
            {
                if (kv.Value != group || kv.Key > 14) return false;
                if (kv.Key < mn) mn = kv.Key;
                if (kv.Key > mx) mx = kv.Key;
            }
            if (mx - mn != cnt.Count - 1) return false;
            main = mn; len = cnt.Count; return true;
        }

        // 飞机（含带单张/带对子）
        private static Pattern EvalPlaneWings(Dictionary<int, int> cnt, int n)
        {
            var invalid = new Pattern { kind = PatKind.Invalid, main = 0, len = 0, count = n };
            // 三张点（<=14，不含 2/王），连续≥2
            var trips = new List<int>();
            // Ranks with four cards also count as triples. After 3 are taken for the body, their
            // fourth card is left over as a wing.
            foreach (var kv in cnt) if (kv.Value >= 3 && kv.Key <= 14) trips.Add(kv.Key);
            if (trips.Count < 2) return invalid;
            trips.Sort();
            // Chain lengths are tried from 2 upward, each over every window of consecutive
            // triples. The first split that fits wins. 333444+5+7 gives PlaneSingle with len 2 and
            // 8 cards. 333444+55+66 gives PlanePair.
            for (int chainLen = 2; chainLen <= trips.Count; chainLen++)
            {
                for (int i = 0; i + chainLen <= trips.Count; i++)
                {
                    bool ok = true;
                    for (int j = 1; j < chainLen; j++) if (trips[i + j] != trips[i] + j) { ok = false; break; }
                    if (!ok) continue;
                    var rest = new Dictionary<int, int>(cnt);
                    for (int k = 0; k < chainLen; k++)
                    {
                        int key = trips[i] + k;
                        if (!rest.ContainsKey(key)) { ok = false; break; }
                        rest[key] -= 3;
                        if (rest[key] == 0) rest.Remove(key);
                    }
                    if (!ok) continue;
                    int restn = 0;
                    foreach (var r in rest) restn += r.Value;
                    // Wing count equal to chain length reads as singles, even when the leftovers
                    // form a pair. 333444 + 55 gives rest {5:2}, restn 2, which is PlaneSingle.
                    if (restn == chainLen)
                        return new Pattern { kind = PatKind.PlaneSingle, main = trips[i], len = chainLen, count = n };
                    // Pair wings need exactly chainLen distinct ranks, each held twice.
                    if (restn == 2 * chainLen && rest.Count == chainLen)
                    {
                        bool all2 = true;
                        foreach (var r in rest) if (r.Value != 2) all2 = false;
                        if (all2) return new Pattern { kind = PatKind.PlanePair, main = trips[i], len = chainLen, count = n };
                    }
                }
            }
            return invalid;
        }

        /// <summary>
        /// Supplies the pattern names shown in play text and in the can't-beat message, in the
        /// current language.
        /// </summary>
        private static string PatternName(Pattern p)
        {
            switch (p.kind)
            {
                case PatKind.Single: return I18n.T("单张", "Single");
                case PatKind.Pair: return I18n.T("对子", "Pair");
                case PatKind.Triple: return I18n.T("三张", "Triple");
                case PatKind.TripleSingle: return I18n.T("三带一", "Triple+1");
                case PatKind.TriplePair: return I18n.T("三带二", "Triple+2");
                case PatKind.Straight: return I18n.T("顺子", "Straight");
                case PatKind.PairStraight: return I18n.T("连对", "Double straight");
                case PatKind.Plane: return I18n.T("飞机", "Plane");
                case PatKind.PlaneSingle: return I18n.T("飞机带单", "Plane+singles");
                case PatKind.PlanePair: return I18n.T("飞机带对", "Plane+pairs");
                case PatKind.FourTwoSingle: return I18n.T("四带二", "Four+2");
                case PatKind.FourTwoPair: return I18n.T("四带两对", "Four+2 pairs");
                case PatKind.Bomb: return I18n.T("炸弹", "Bomb");
                case PatKind.Rocket: return I18n.T("王炸", "Rocket");
                default: return I18n.T("无效", "Invalid");
            }
        }

        // ════════════════════════════════════════════════════════════
        // 出牌解析：聊天里写牌面，对照手牌换成带花色的牌
        // 支持：10 / J/Q/K/A/2 / A / ♠♥♦♣ / 黑桃♠ / 红桃♥ / 大王/小王
        // ════════════════════════════════════════════════════════════

        internal static List<string> ParseCards(string input, List<string> hand, out string error)
        {
            // Returns the matched card strings, or an empty list with error set. An empty list
            // with an empty error means nothing card-like was found.
            var result = new List<string>();
            error = "";
            if (string.IsNullOrEmpty(input)) return result;

            // Flags parallel to hand, so two tokens asking for the same rank take two different
            // cards.
            bool[] used = hand != null ? new bool[hand.Count] : new bool[0];

            // Chinese commas, ASCII commas, enumeration commas and ideographic spaces all become
            // token separators.
            string[] parts = input.Replace('，', ' ').Replace(',', ' ').Replace('、', ' ')
                .Replace('\u3000', ' ').Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string raw in parts)
            {
                string t = raw.Trim();
                if (t.Length == 0) continue;
                // Tokens with no digit, 王, or J/Q/K/A are skipped. In 出 88, only 88 is read.
                if (!LooksLikeCards(t)) continue;

                // 王炸短写（不会被「小王/大王」子串误判，否则会多加一张导致出牌失败）
                if (t.Contains("王炸") || t.Contains("双王") || t.Contains("大小王"))
                {
                    if (!AddByRank(result, "小王", hand, used, ref error)) return new List<string>();
                    if (!AddByRank(result, "大王", hand, used, ref error)) return new List<string>();
                    continue;
                }

                // Suited tokens are turned into a card string without checking the hand. Whether
                // the player holds that card is checked later, when the cards are taken out of the
                // hand; a held one is marked used so a later plain rank can't take it again.
                if (HasSuit(t))
                {
                    string card = ParseSuited(t);
                    if (card == null) { error = "看不懂「" + t + "」"; return new List<string>(); }
                    int at = hand != null ? hand.IndexOf(card) : -1;
                    if (at >= 0) used[at] = true;
                    result.Add(card);
                    continue;
                }

                // 纯点数（可能连写，如「88」「JJ」）
                int i = 0, joker = 0;
                while (i < t.Length)
                {
                    char c = char.ToUpperInvariant(t[i]);
                    if (t[i] == '小' && i + 1 < t.Length && t[i + 1] == '王')
                    {
                        if (!AddByRank(result, "小王", hand, used, ref error)) return new List<string>();
                        i += 2; continue;
                    }
                    if (t[i] == '大' && i + 1 < t.Length && t[i + 1] == '王')
                    {
                        if (!AddByRank(result, "大王", hand, used, ref error)) return new List<string>();
                        i += 2; continue;
                    }
                    if (t[i] == '王')
                    {
                        string who = joker++ == 0 ? "小王" : "大王";
                        if (!AddByRank(result, who, hand, used, ref error)) return new List<string>();
                        i++; continue;
                    }
                    int adv = 1;
                    string rank;
                    // A 1 followed by 0 is read as 10. A lone 1 goes to ParseRank and becomes A.
                    if (c == '1' && i + 1 < t.Length && t[i + 1] == '0')
                    {
                        rank = "10"; adv = 2;
                    }
                    else rank = ParseRank(c.ToString());
                    // Any character that is not a rank aborts the whole message, so no partial
                    // play is returned.
                    if (rank == null) { error = "看不懂「" + t + "」里的 " + t[i]; return new List<string>(); }
                    if (!AddByRank(result, rank, hand, used, ref error)) return new List<string>();
                    i += adv;
                }
            }
            return result;
        }

        /// <summary>
        /// Only a cheap filter. Actual parsing can still reject the token.
        /// </summary>
        private static bool LooksLikeCards(string t)
        {
            foreach (char c in t)
            {
                if (c >= '0' && c <= '9') return true;
                if (c == '王') return true;
                char u = char.ToUpperInvariant(c);
                if (u == 'J' || u == 'Q' || u == 'K' || u == 'A') return true;
            }
            return false;
        }

        /// <summary>
        /// Matches suit symbols and single characters of suit words, including 前 and 后.
        /// </summary>
        private static bool HasSuit(string t)
        {
            for (int i = 0; i < t.Length; i++) if (IsSuitWord(t[i])) return true;
            return false;
        }

        // 带花色：点数 + 花色（♠♥♦♣ 或 黑桃/红心/方块/梅花/前/后）
        private static string ParseSuited(string t)
        {
            // Joker names short-circuit, since jokers carry no suit.
            if (t.Contains("大王")) return "大王";
            if (t.Contains("小王")) return "小王";
            if (t.Length < 2) return null;

            int suitStart = -1;
            for (int i = 0; i < t.Length; i++)
            {
                // Finds the first suit symbol. The text before it is the rank, so 10♥ splits into
                // 10 and ♥.
                if ("♠♥♦♣".IndexOf(t[i]) >= 0) { suitStart = i; break; }
            }
            string rankPart, suitPart;
            if (suitStart >= 0)
            {
                rankPart = t.Substring(0, suitStart);
                suitPart = t.Substring(suitStart);
            }
            else
            {
                // Without a symbol, suit-word characters are stripped from the end. K黑桃 leaves K
                // and 黑桃 and becomes K♠. 黑桃K has no trailing suit word and returns null.
                int k = t.Length;
                while (k > 0 && IsSuitWord(t[k - 1])) k--;
                if (k >= t.Length || k == 0) return null;
                rankPart = t.Substring(0, k);
                suitPart = t.Substring(k);
            }
            string rank = ParseRank(rankPart), suit = ParseSuit(suitPart);
            if (rank == null || suit == null) return null;
            return rank + suit;
        }

        /// <summary>
        /// Jokers must match exactly. Other ranks take the first unused hand card whose text minus
        /// the last character equals the rank. Since the hand is sorted, the lowest suit string of
        /// that rank is taken.
        /// </summary>
        private static bool AddByRank(List<string> result, string rank, List<string> hand, bool[] used, ref string error)
        {
            if (rank == null) { error = "点数无效"; return false; }
            if (rank == "小王" || rank == "大王")
            {
                if (hand == null) { result.Add(rank); return true; }
                for (int i = 0; i < hand.Count; i++)
                {
                    if (i >= used.Length || used[i]) continue;
                    if (hand[i] == rank) { used[i] = true; result.Add(rank); return true; }
                }
                error = "手里没有 " + rank;
                return false;
            }
            if (hand != null)
            {
                for (int i = 0; i < hand.Count; i++)
                {
                    if (i >= used.Length || used[i]) continue;
                    string c = hand[i];
                    if (string.IsNullOrEmpty(c) || c == "小王" || c == "大王") continue;
                    // Removes the one-character suit, so 10♦ compares as 10.
                    string rr = c.Length > 1 ? c.Substring(0, c.Length - 1) : c;
                    if (rr != rank) continue;
                    used[i] = true;
                    result.Add(c);
                    return true;
                }
                // Running out of unused cards of the rank fails the whole parse.
                error = "手里没有足够的 " + rank;
                return false;
            }
            // 没有手牌表时兜底：默认黑桃
            result.Add(rank + "♠");
            return true;
        }

        private static bool IsSuitWord(char c)
        {
            // Tests single characters, so a word like 红心 matches through either of its characters.
            return "黑桃红心方块梅花前后♠♥♦♣".IndexOf(c) >= 0;
        }

        private static string ParseRank(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            s = s.Trim();
            int n;
            // Numbers map 1 to A and accept 2 through 10. Values like 0 or 11 return null.
            if (int.TryParse(s, out n))
            {
                if (n == 1) return "A";
                if (n >= 3 && n <= 10) return n.ToString();
                if (n == 2) return "2";
                return null;
            }
            string u = s.ToUpperInvariant();
            // Letters are matched case-insensitively and returned in upper case.
            if (u == "J" || u == "Q" || u == "K" || u == "A" || u == "2") return u;
            return null;
        }

        private static string ParseSuit(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            // Only the listed characters are matched, in this order. The first suit whose test
            // passes wins, so 红桃 is ♥ before its 桃 can read as ♠.
            if (s.IndexOf('♥') >= 0 || s.Contains("红") || s.Contains("心") || s.Contains("后")) return "♥";
            if (s.IndexOf('♠') >= 0 || s.Contains("黑") || s.Contains("桃") || s.Contains("前")) return "♠";
            // The diamond and club tests run only after heart and spade have failed.
            if (s.IndexOf('♦') >= 0 || s.Contains("方") || s.Contains("块")) return "♦";
            if (s.IndexOf('♣') >= 0 || s.Contains("梅") || s.Contains("花")) return "♣";
            return null;
        }

        // ════════════════════════════════════════════════════════════
        // 牌组
        // ════════════════════════════════════════════════════════════

        private static List<string> BuildDeck()
        {
            // Card strings are the rank text plus one suit symbol. Jokers keep their plain names,
            // and RankIndex and AddByRank rely on both.
            var d = new List<string>(54);
            for (int r = 0; r < Ranks.Length; r++)
                for (int s = 0; s < Suits.Length; s++) d.Add(Ranks[r] + Suits[s]);
            d.Add("小王");
            d.Add("大王");
            return d;
        }

        private static void Shuffle(List<string> d)
        {
            // A Fisher–Yates shuffle. The integer Range excludes its maximum, so j runs from 0 to
            // i inclusive.
            for (int i = d.Count - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                string tmp = d[i];
                d[i] = d[j];
                d[j] = tmp;
            }
        }

        private static int RankIndex(string card)
        {
            // Ranks map from 3 → 3 up to A → 14 and 2 → 15, with jokers at 16 and 17. Unknown
            // strings give 0, which Eval rejects.
            if (card == "大王") return 17;
            if (card == "小王") return 16;
            // Drops the last character, the suit, so 10♠ looks up 10 and maps to 10.
            string r = card.Length > 1 ? card.Substring(0, card.Length - 1) : card;
            for (int i = 0; i < Ranks.Length; i++) if (Ranks[i] == r) return i + 3;
            return 0;
        }

        private static int CompareCard(string a, string b)
        {
            // Rank decides first. Equal ranks fall back to ordinal comparison, ordering suits by
            // code point: ♠, ♣, ♥, ♦.
            int ra = RankIndex(a), rb = RankIndex(b);
            if (ra != rb) return ra.CompareTo(rb);
            return string.CompareOrdinal(a, b);
        }

        private static string Join(List<string> cards)
        {
            // Cards are separated by single spaces, the same separator ParseCards accepts when a
            // player copies them back.
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < cards.Count; i++)
            {
                if (i > 0) sb.Append(' ');
                sb.Append(cards[i]);
            }
            return sb.ToString();
        }
    }
}
