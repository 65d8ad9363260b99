/*
 * Copies fills from one master account to a rotating subset of up to twenty follower accounts, and
 * shows every account in a WPF table on the chart. A master fill updates the tracked master
 * position under the sync lock; when the master leaves flat, RotCore picks the followers for the
 * turn, and BuildOrdersLocked queues the market orders that move each follower from what it holds
 * or has pending to its target, which SubmitAll sends after the lock is released. A one-second
 * thread-pool timer reads each follower's value, lets RotCore mark accounts that hit a limit,
 * closes the positions of forced-out ones and writes the rotation to a text file that LoadState
 * reads back at start-up. Follower fills and order updates keep each follower's holdings and
 * in-flight orders current, while the panel redraws every second on the UI thread from a lock-free
 * copy of the follower list. Copying can only be switched on after CheckKey accepts a signed key
 * bound to a hash of this machine.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
#endregion

// =============================================================================
//  MIRROR DECK ROTATOR 1.1
//
//  Copies the trades of ONE master account to the follower accounts, but only a
//  few accounts are in play at a time. When one account is passed, stopped, done
//  for the day, or out of its trade limit, new accounts come into play.
//
//  3 modes - "Accounts per turn" picks how many are in play:
//   - Every trade : a new set of accounts for each new trade (round robin).
//   - Every day   : the same accounts all day; a new set tomorrow.
//   - Until limit : the same accounts until a limit is hit, then new accounts in.
//
//  Rotation happens between trades: a new turn starts when the master leaves flat.
//  An account that reaches a limit stops being assigned (and, when "Close the
//  position when a limit is hit" is on, its position is closed).
//
//  Every follower has its OWN profit/loss rules (target, stop, daily stop).
//  NOTE that "Max loss per account" is NOT your firm's trailing drawdown: set it
//  well INSIDE the firm limit, otherwise the rotator switches the account off too
//  late.
//
//  The view updates every second, including in between trades.
//
//  HOW TO USE
//  1. Log in to the accounts you want to use.
//  2. Choose the MasterAccount and the follower accounts here in the indicator
//     properties, then choose the MODE and the limits.
//  3. Add the indicator to ONE chart only (a second one for the same master
//     will not copy).
//  4. Click COPY OFF: it turns green and it copies.
//
//  BUTTONS
//  - COPY ON / COPY OFF : starts and stops the copying.
//  - SYNC        : re-reads every account and puts the followers back in line
//                  with the master. Use it if a follower gets out of step.
//  - FLATTEN FOLLOWERS: closes every position on the follower accounts.
//  - NEXT        : moves to the next account(s) now (while the master is flat).
//  - RESET       : starts the rotation again and counts the P&L from now.
//
//  GOOD TO KNOW
//  - Use at your own decision and risk. Not financial advice. Some prop firms
//    require copied accounts to mirror every trade, or ban trade copiers -
//    check yours. Test on Sim first.
//  - Accounts that are disconnected, or where a follower order was rejected, are
//    never guessed at: the indicator reports them and asks you to press SYNC.
//
//  LICENCE
//  - Copying is locked until a valid key is pasted in the LICENCE KEY
//    property. Click GET TRIAL for a free 7-day key, or BUY for a one-time
//    licence; both take your Machine ID automatically. The dashboard keeps
//    working without a licence; the copy button then shows LOCKED.
//    A valid key is remembered on this PC (saved as plain text in
//    Documents\NinjaTrader 8\MirrorDeckRotator\licence.key), so you only
//    paste it once.
//=============================================================================

namespace NinjaTrader.NinjaScript.Indicators
{
    /// <summary>
    /// How long the followers chosen for a turn stay in play; RotCore reads it through RotRules.Mode.
    /// </summary>
    public enum MdrRotationMode { EveryTrade, EveryDay, UntilLimit }

    /// <summary>
    /// Where CreatePanel puts the panel; UnderChartTrader falls back to TopLeft without a Chart Trader.
    /// </summary>
    public enum MdrPanelLocation { TopLeft, TopRight, BottomLeft, BottomRight, UnderChartTrader }

    /// <summary>
    /// One instance per chart: the account event threads, the rule timer and the UI thread all
    /// reach this state, so followers, masterPos, ignoredSign, instruments, recentIssues and rot
    /// are changed under sync, while followerArray, copyEnabled and licensed are read without it.
    /// </summary>
    public class MirrorDeckRotator : Indicator
    {
        // Pure rotation logic: no NinjaTrader API, so it can be tested on its own.
        // Times are trading days (a day change at HHmm PC time).
        public enum AcctState { Ready, DayDone, Passed, Stopped }

        /// <summary>
        /// Rotation record for one follower; InitializeAccounts adds it to RotCore.Accounts at the
        /// same time as its FollowerState goes into followers, so index i means the same account in
        /// both lists, and Preview, StartTurn and the panel all pass these indexes around.
        /// </summary>
        public class RotAccount
        {
            /// <summary>
            /// Ready is the only state that can be picked; DayDone returns to Ready when RollDay
            /// sees a new trading day, while Passed and Stopped last until Reset.
            /// </summary>
            public AcctState State;
            /// <summary>
            /// Text set by Evaluate when a limit is hit; the panel shows it for DayDone accounts
            /// and the rule timer logs it.
            /// </summary>
            public string Reason = "";
            /// <summary>
            /// NaN means no value seen yet; Evaluate fills it with the first positive value, and
            /// Reset and LoadState are the only other writers.
            /// </summary>
            public double Start = double.NaN;     // value when the rotation started
            /// <summary>
            /// Reset to NaN by RollDay, so the first value read on a new trading day becomes the
            /// base for the daily stops.
            /// </summary>
            public double DayStart = double.NaN;  // value at the start of the current day
            /// <summary>
            /// Written only by Evaluate and only with a positive, finite value; the panel derives
            /// its Today and Since start columns from it.
            /// </summary>
            public double Value = double.NaN;     // latest value seen
            /// <summary>
            /// Trading day from TradingDay; MinValue never equals a real day, so the first RollDay
            /// always clears the daily counters.
            /// </summary>
            public DateTime Day = DateTime.MinValue;
            /// <summary>
            /// Counts turns served today, not fills: StartTurn adds one for each account chosen,
            /// and Eligible compares it with MaxTradesPerDay.
            /// </summary>
            public int TradesToday;
            /// <summary>
            /// InTurn gives the account the master's target; ForcedOut keeps it in the turn but
            /// with a target of 0 after a limit; Blocked is set by MarkBlockedLocked just before a
            /// pick so an unusable account is passed over.
            /// </summary>
            public bool InTurn, ForcedOut, Blocked;
        }

        /// <summary>
        /// Built fresh by Rules() on every check, so a property change takes effect at the next
        /// tick or trade without restarting anything.
        /// </summary>
        public class RotRules
        {
            public MdrRotationMode Mode;
            /// <summary>
            /// Rules() raises this to at least 1, so Preview always asks for at least one account.
            /// </summary>
            public int PerTurn = 1;
            /// <summary>
            /// Both compare against Value - Start; 0 turns the check off, because Evaluate only
            /// tests them when they are above 0.
            /// </summary>
            public double ProfitTarget, MaxLoss;      // from the start of the rotation
            public double DailyProfit, DailyLoss;     // per trading day (0 = off)
            /// <summary>
            /// Compared with TradesToday in Eligible, so an account that has served this many turns
            /// today sits out until RollDay.
            /// </summary>
            public int MaxTradesPerDay;               // 0 = off
            /// <summary>
            /// When on, Evaluate sets ForcedOut on an in-turn account that just hit a limit, and
            /// the rule timer then sends it closing orders.
            /// </summary>
            public bool FlattenOnLimit = true;
        }

        /// <summary>
        /// Rotation engine with no account access: it holds the per-follower records, a round-robin
        /// Pointer and the day of the last turn. The indicator only calls it with sync held.
        /// </summary>
        public class RotCore
        {
            /// <summary>
            /// Maps a clock time to the trading day it belongs to, with the day changing at hhmm.
            /// With hhmm 1800 the cut is 1080 minutes, so 360 minutes are added: 17:59 on a Monday
            /// gives 23:59 Monday (Monday), while 18:00 gives 00:00 Tuesday (Tuesday).
            /// </summary>
            public static DateTime TradingDay(DateTime now, int hhmm)
            {
                // HHmm to minutes after midnight, e.g. 1830 gives 18*60 + 30 = 1110.
                int cut = (hhmm / 100) * 60 + (hhmm % 100);
                // Shifting by the minutes left after the cut pushes every time from the cut onward
                // into the next date; a cut of 0 (midnight) uses the calendar date.
                return cut > 0 ? now.AddMinutes(1440 - cut).Date : now.Date;
            }

            /// <summary>
            /// Runs before every pick and every evaluation, so daily counters never carry across a
            /// day change.
            /// </summary>
            public void RollDay(RotAccount a, DateTime day)
            {
                // Same day: nothing to reset, which keeps TradesToday and DayStart intact through
                // repeated calls.
                if (a.Day == day) return;
                a.Day = day;
                a.TradesToday = 0;
                // NaN so the next Evaluate takes the day's first value as the new base.
                a.DayStart = double.NaN;
                // Only a daily stop ends with the day; Passed and Stopped are left as they are.
                if (a.State == AcctState.DayDone) { a.State = AcctState.Ready; a.Reason = ""; }
            }

            /// <summary>
            /// An account can take a turn when it is Ready, not Blocked and under the daily turn
            /// cap. With MaxTradesPerDay 3 and TradesToday 3 it is refused while still Ready, which
            /// the panel shows as "trade limit".
            /// </summary>
            public bool Eligible(RotAccount a, RotRules r)
            {
                return a.State == AcctState.Ready && !a.Blocked
                    && (r.MaxTradesPerDay <= 0 || a.TradesToday < r.MaxTradesPerDay);
            }

            // Checks one account against its rules. Returns true when the account just
            // reached a limit (so the caller can close its position).
            public bool Evaluate(RotAccount a, double value, DateTime day, RotRules r)
            {
                // The day roll comes first so the daily limits below are measured against the new
                // day's base, not yesterday's.
                RollDay(a, day);
                // A NaN (the timer passes NaN for a disconnected account), infinite or
                // non-positive value changes nothing and reports no limit.
                if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0) return false;
                a.Value = value;
                // The first valid value becomes the base for the whole rotation, and the next line
                // does the same for the day.
                if (double.IsNaN(a.Start)) a.Start = value;
                if (double.IsNaN(a.DayStart)) a.DayStart = value;
                // Passed and Stopped are final until Reset; Value is still updated above so the
                // panel keeps showing the account's P&L.
                if (a.State == AcctState.Passed || a.State == AcctState.Stopped) return false;
                // With Start 50,000, DayStart 51,200 and value 50,900: total is +900 and today is
                // -300.
                double total = value - a.Start, today = value - a.DayStart;
                AcctState newState = a.State;
                string why = a.Reason;
                // Checked in this order: target, max loss, daily profit, daily loss. The daily
                // checks only apply to Ready accounts, so a DayDone account can still move on to
                // Passed or Stopped. With ProfitTarget 3,000 and Start 50,000, a value of 53,100
                // gives Passed with "target reached".
                if (r.ProfitTarget > 0 && total >= r.ProfitTarget) { newState = AcctState.Passed; why = "target reached"; }
                else if (r.MaxLoss > 0 && total <= -r.MaxLoss) { newState = AcctState.Stopped; why = "max loss reached"; }
                else if (a.State == AcctState.Ready && r.DailyProfit > 0 && today >= r.DailyProfit) { newState = AcctState.DayDone; why = "daily profit stop"; }
                else if (a.State == AcctState.Ready && r.DailyLoss > 0 && today <= -r.DailyLoss) { newState = AcctState.DayDone; why = "daily loss stop"; }
                // Reports true only on the change of state, so the caller logs and flattens once,
                // not on every tick while the account stays past its limit.
                if (newState == a.State) return false;
                a.State = newState;
                a.Reason = why;
                // An account in the current turn is marked to be closed out.
                if (r.FlattenOnLimit && a.InTurn) a.ForcedOut = true;
                return true;
            }

            /// <summary>
            /// Filled in the same order as the indicator's followers list; that order sets the
            /// round-robin order.
            /// </summary>
            public readonly List<RotAccount> Accounts = new List<RotAccount>();
            /// <summary>
            /// Index where the next Scan starts looking; MovePast moves it, and LoadState wraps a
            /// saved value into the current account count.
            /// </summary>
            public int Pointer;
            /// <summary>
            /// Trading day of the last StartTurn; in EveryDay mode the accounts in play are kept
            /// only while this equals today.
            /// </summary>
            public DateTime TurnDay = DateTime.MinValue;

            /// <summary>
            /// Walks the ring once from Pointer and returns up to count eligible indexes not in
            /// skip. With 5 accounts, Pointer 3, count 2 and account 4 not eligible, it visits 3,
            /// 4, 0 and returns [3, 0].
            /// </summary>
            List<int> Scan(int count, RotRules r, ICollection<int> skip)
            {
                var found = new List<int>();
                int n = Accounts.Count;
                // At most one full lap, so the loop ends even when fewer than count accounts
                // qualify; an empty list gives no iterations.
                for (int i = 0; i < n && found.Count < count; i++)
                {
                    // Wraps past the end, e.g. Pointer 3 + i 2 with n 5 gives index 0.
                    int idx = (Pointer + i) % n;
                    if (!Eligible(Accounts[idx], r) || (skip != null && skip.Contains(idx))) continue;
                    found.Add(idx);
                }
                return found;
            }

            /// <summary>
            /// UntilLimit always keeps the current accounts, EveryDay keeps them only on the same
            /// trading day, and EveryTrade never keeps them.
            /// </summary>
            bool KeepsTurn(DateTime day, RotRules r)
            {
                return r.Mode == MdrRotationMode.UntilLimit
                    || (r.Mode == MdrRotationMode.EveryDay && TurnDay == day);
            }

            // In "until a limit" mode and "every day" mode, the accounts already in
            // play stay: an account that reached a limit is replaced, a good one is not.
            List<int> Kept(DateTime day, RotRules r)
            {
                var keep = new List<int>();
                if (!KeepsTurn(day, r)) return keep;
                // Collects accounts still in the turn and still eligible, in list order, up to
                // PerTurn; one that hit a limit, its trade cap or became blocked drops out here
                // and is replaced.
                for (int i = 0; i < Accounts.Count && keep.Count < r.PerTurn; i++)
                    if (Accounts[i].InTurn && Eligible(Accounts[i], r)) keep.Add(i);
                return keep;
            }

            // Who the current turn will be for. Does not move anything.
            public List<int> Preview(DateTime day, RotRules r)
            {
                // Read-only: used by the panel to show NEXT and by StartTurn to pick, so both
                // agree on who is next.
                var keep = Kept(day, r);
                // Only the missing places are scanned, skipping kept accounts so none is chosen
                // twice. With PerTurn 2 and kept [1], Scan is asked for 1 account and skips index
                // 1.
                if (keep.Count < r.PerTurn) keep.AddRange(Scan(r.PerTurn - keep.Count, r, keep));
                return keep;
            }

            /// <summary>
            /// Moves Pointer to just past the chosen account that lies farthest ahead of it. With n
            /// 5, Pointer 3 and chosen [3, 0], the distances are 0 and 2, so Pointer becomes (3 + 2
            /// + 1) % 5 = 1.
            /// </summary>
            void MovePast(List<int> chosen)
            {
                // No picks leave Pointer where it is; this also avoids dividing by a zero count
                // when there are no accounts.
                if (chosen.Count == 0) return;
                int n = Accounts.Count;
                // Distance measured forward from Pointer around the ring, so an index below
                // Pointer counts as ahead of it, not behind.
                int far = chosen.Max(k => (k - Pointer + n) % n);
                Pointer = (Pointer + far + 1) % n;
            }

            public List<int> StartTurn(DateTime day, RotRules r)
            {
                // Rolls every account, not only the candidates, so DayDone accounts are free again
                // before the pick.
                foreach (var a in Accounts) RollDay(a, day);
                // Worked out before Preview so kept accounts can be told apart from new picks when
                // moving the pointer.
                var kept = Kept(day, r);
                var chosen = Preview(day, r);
                for (int i = 0; i < Accounts.Count; i++)
                {
                    // Every account's InTurn is rewritten, so an account not chosen leaves the
                    // turn, and ForcedOut is cleared because it only applies to the turn that has
                    // just ended.
                    Accounts[i].InTurn = chosen.Contains(i);
                    Accounts[i].ForcedOut = false;
                }
                // Kept accounts count again too, so in UntilLimit an account serving many trades
                // still reaches MaxTradesPerDay.
                foreach (int k in chosen) Accounts[k].TradesToday++;
                // Stepping past an account is how the rotation moves on: whoever serves
                // a turn waits until the accounts ahead of it have served one too.
                MovePast(chosen.Where(k => !kept.Contains(k)).ToList());
                // Recorded after the pick so KeepsTurn in EveryDay mode keeps these accounts for
                // the rest of this trading day.
                TurnDay = day;
                return chosen;
            }

            /// <summary>
            /// Used by NEXT while the master is flat: it ends the current turn so the next trade
            /// goes to other accounts.
            /// </summary>
            public void Skip(DateTime day, RotRules r)
            {
                // With no accounts there is nothing to skip.
                if (Accounts.Count == 0) return;
                // When nothing would be kept, the pointer moves past the accounts that would be
                // picked next. When accounts are kept, they were stepped past when first chosen,
                // so clearing InTurn below is enough to hand the next turn to the accounts after
                // them.
                if (Kept(day, r).Count == 0) MovePast(Preview(day, r));
                // With every InTurn false, the next StartTurn keeps nothing and picks fresh
                // accounts from Pointer.
                foreach (var a in Accounts) { a.InTurn = false; a.ForcedOut = false; }
            }

            /// <summary>
            /// Returns every account to Ready with empty bases, so the next Evaluate counts profit
            /// and loss from the values it reads then. The OnResetButtonClick handler only calls it
            /// while copying is off.
            /// </summary>
            public void Reset()
            {
                Pointer = 0;
                TurnDay = DateTime.MinValue;
                foreach (var a in Accounts)
                {
                    a.State = AcctState.Ready;
                    a.Reason = "";
                    a.Start = a.DayStart = a.Value = double.NaN;
                    a.Day = DateTime.MinValue;
                    a.TradesToday = 0;
                    a.InTurn = a.ForcedOut = false;
                }
            }
        }

        // =============================================================================

        const string ShortNotice =
            "Check that your prop firm allows copying to only some accounts. " +
            "Use at your own decision and risk. Not financial advice. " +
            "Followers receive market orders and can fill at different prices. " +
            "Test on Sim accounts first.";

        // ---------------------------------------------------------------------
        // Licence: two public verification keys (only public keys go in here).
        // Keys signed with the second one must name a Machine ID.
        const string LicPubX = "f8e162abc9357a14182c333d8244b3d7e64b7885950999e3f78690ae001a8c21";
        /// <summary>
        /// Each coordinate is 32 bytes written as 64 hex digits, the size the 72-byte key blob in
        /// CheckKey expects; this one pairs with LicPubX as index 0 of CheckKey's arrays.
        /// </summary>
        const string LicPubY = "73bbccd7f5552cdcfedb547a2ffe5831c08b85127cb533cf744cdc506b5f1b3e";
        /// <summary>
        /// Index 1 in CheckKey's arrays, so a key verified with this pair sets kind to 1, and a
        /// wildcard machine field is then rejected.
        /// </summary>
        const string LicSalesX = "4ca33f06df664591d4a32c99143441f54fbf41e0c8cccafa4219d352b7a9aed3";
        const string LicSalesY = "a7939056f4e30da7607ee54472c8a48a381766c377e5f85074f06b85d09d99fa";
        /// <summary>
        /// Base of the purchase link; BuyLinkFor appends the Machine ID as the m query value.
        /// </summary>
        const string BuyUrl = "https://licence-shop.example/buy-rotator.html";
        const string TrialUrl = "https://licence-shop.example/mirror-deck-rotator.html";
        /// <summary>
        /// Volatile because EvaluateLicense sets it on the loading or UI thread, the master fill
        /// handler clears it when an expired key reaches flat, and the UI thread reads it for the
        /// button state.
        /// </summary>
        volatile bool licensed;
        /// <summary>
        /// Shown in licText under the table; an empty string hides that line.
        /// </summary>
        string licMessage = "";
        /// <summary>
        /// Expiry date of the accepted key, or null for a key with no expiry; checked against
        /// today's UTC date on every master fill.
        /// </summary>
        DateTime? licExpiry;
        /// <summary>
        /// Filled by EvaluateLicense before CheckKey runs, because CheckKey compares the key's
        /// machine field and builds its messages from it.
        /// </summary>
        string licMachine = "";
        /// <summary>
        /// Shared by all instances in the process, so the registry read and hash run once.
        /// </summary>
        static string machineIdCache;

        /// <summary>
        /// A frozen brush cannot change, and WPF lets it be used from any thread, which is why the
        /// palette can be shared as static fields by every instance.
        /// </summary>
        static Brush Freeze(SolidColorBrush b) { b.Freeze(); return b; }

        // ---------------------------------------------------------------------
        // UI palette
        static readonly Brush PanelBg = Freeze(new SolidColorBrush(Color.FromArgb(235, 22, 26, 33)));
        static readonly Brush PanelBorder = Freeze(new SolidColorBrush(Color.FromRgb(58, 66, 82)));
        static readonly Brush HeaderBg = Freeze(new SolidColorBrush(Color.FromRgb(38, 45, 58)));
        /// <summary>
        /// Fully transparent (alpha 0), so even rows show the panel background and odd rows get the
        /// faint RowBgB band.
        /// </summary>
        static readonly Brush RowBgA = Freeze(new SolidColorBrush(Color.FromArgb(0, 0, 0, 0)));
        static readonly Brush RowBgB = Freeze(new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)));
        static readonly Brush TotalBg = Freeze(new SolidColorBrush(Color.FromRgb(32, 38, 50)));
        static readonly Brush TextMain = Freeze(new SolidColorBrush(Color.FromRgb(226, 230, 238)));
        static readonly Brush TextDim = Freeze(new SolidColorBrush(Color.FromRgb(135, 144, 160)));
        static readonly Brush TextHeader = Freeze(new SolidColorBrush(Color.FromRgb(160, 172, 194)));
        static readonly Brush GreenBrush = Freeze(new SolidColorBrush(Color.FromRgb(64, 210, 120)));
        static readonly Brush RedBrush = Freeze(new SolidColorBrush(Color.FromRgb(240, 84, 84)));
        static readonly Brush GoldBrush = Freeze(new SolidColorBrush(Color.FromRgb(246, 196, 83)));
        static readonly Brush BtnOn = Freeze(new SolidColorBrush(Color.FromRgb(24, 128, 72)));
        static readonly Brush BtnOff = Freeze(new SolidColorBrush(Color.FromRgb(140, 40, 48)));
        static readonly Brush BtnNeutral = Freeze(new SolidColorBrush(Color.FromRgb(52, 62, 80)));

        /// <summary>
        /// The number of entries sets the table's column count and the span of every row band, so a
        /// new column needs a matching AddCell call in UpdatePanel.
        /// </summary>
        static readonly string[] Headers = new[] {
            "Account", "Turn", "Position", "Qty",
            "uPnL", "Today", "Since start", "Trades", "Balance"
        };

        /// <summary>
        /// Semi-transparent green band for rows whose account is IN TRADE.
        /// </summary>
        static readonly Brush ActiveBg = Freeze(new SolidColorBrush(Color.FromArgb(55, 64, 210, 120)));

        /// <summary>
        /// One table line built on the UI thread by BuildRow and UpdatePanel; nothing outside the
        /// panel keeps it.
        /// </summary>
        class RowData
        {
            public string Account;
            public bool IsMaster, Warn, Active;
            public string Turn = "";
            public Brush TurnBrush;
            public string Position = "Flat", Qty = "0", Trades = "";
            /// <summary>
            /// NaN means unknown and is drawn as "-"; UPnL defaults to 0 because SafeGet already
            /// turns missing values into 0.
            /// </summary>
            public double UPnL, Balance = double.NaN, Today = double.NaN, Total = double.NaN;
        }

        /// <summary>
        /// SetDefaults fills the property defaults, Configure clears the counters, DataLoaded
        /// checks the licence, connects the accounts, loads the rotation and starts the rule timer,
        /// Historical builds the panel, and Terminated saves and tears everything down.
        /// </summary>
        protected override void OnStateChange()
        {
            if (State == State.SetDefaults)
            {
                Description = "Mirror Deck Rotator 1.1 - copies a master account to followers " +
                              "that take turns: every trade, every day, or until a limit is reached. " +
                              "Use at your own decision and risk.";
                Name = "Mirror Deck Rotator 1.1";
                // OnBarUpdate is empty; the work is driven by account events, the rule timer and
                // the panel timer, so bar timing does not matter.
                Calculate = Calculate.OnBarClose;
                IsOverlay = true;
                DisplayInDataBox = false;
                DrawOnPricePanel = false;
                PaintPriceMarkers = false;
                // Keeps the indicator updating while its chart is not the active one, so copying
                // does not pause with the chart in the background.
                IsSuspendedWhileInactive = false;

                // Copying
                CopyAllInstruments = true;
                RotationMode = MdrRotationMode.EveryTrade;
                AccountsPerTurn = 1;
                ProfitTargetPerAccount = 0;
                MaxLossPerAccount = 0;
                DailyProfitStop = 0;
                DailyLossStop = 0;
                MaxTradesPerAccountPerDay = 0;
                FlattenOnLimit = true;
                // 1800 makes the trading day change at 18:00 PC time, as traced in TradingDay.
                NewDayStartsAt = 1800;
                UseQuantityMultiplier = false;
                QuantityMultiplier = 1.0;
                MinOneContract = true;
                // Caps TargetFor: a master at 15 contracts gives a follower target of 10 with this
                // default.
                MaxQuantityPerAccount = 10;

                // Display
                ShowStatistics = true;
                LogToOutput = true;
                PanelLocation = MdrPanelLocation.TopLeft;
                PanelFontSize = 11;
                // Panel zoom, clamped to 0.6 to 2.5 when the panel is built and changed by
                // dragging the grip.
                PanelScale = 1.0;
                PanelHidden = false;
                // A key saved on this PC is filled in.
                LicenseKey = ReadSavedKey();
                return;
            }

            if (State == State.Configure)
            {
                // Runs before any account is connected, so counters, seen execution ids and issue
                // lines start empty.
                ClearStatistics();
                return;
            }

            if (State == State.DataLoaded)
            {
                // Checked first, but a failed check only logs: the accounts and the panel are
                // still set up so the dashboard works without a licence.
                EvaluateLicense();
                if (!licensed)
                    LogMessage("Not licensed: " + licMessage + "  Buy: " + BuyLinkFor(), true);

                // Accounts must be connected before LoadState, which matches saved lines to
                // followers by name and returns when there is no master.
                InitializeAccounts();
                LoadState();
                // First tick after one second, then every second on a thread-pool thread; ruleBusy
                // keeps two ticks from overlapping.
                ruleTimer = new System.Threading.Timer(OnRuleTimer, null, 1000, 1000);

                // Panels must be manipulated on the UI thread.
                if (ChartControl != null)
                    ChartControl.Dispatcher.InvokeAsync(() => { RefreshButtonAppearance(); UpdatePanel(); });
                return;
            }

            if (State == State.Historical)
            {
                if (ChartControl != null)
                {
                    // Kept so Terminated can queue DisposePanel on the same dispatcher that built
                    // the panel.
                    panelDispatcher = ChartControl.Dispatcher;
                    panelDispatcher.InvokeAsync(() => CreatePanel());
                }
                return;
            }

            if (State == State.Terminated)
            {
                // Switched off first so a master fill arriving during shutdown records the
                // position and returns before building orders.
                copyEnabled = false;
                // The timer only exists after DataLoaded, so an instance that never loaded never
                // overwrites the saved rotation.
                if (ruleTimer != null) { ruleTimer.Dispose(); ruleTimer = null; SaveState(); }
                if (panelDispatcher != null)
                    panelDispatcher.InvokeAsync(() => DisposePanel());
                // Unhooks the account events and releases this instance's claim on the master so
                // another instance can take it.
                CleanupResources();
            }
        }

        // SHA-256 of a Windows machine GUID (read-only), uppercased, short hex.
        // Only this hash is sent, never the GUID or any identifying detail.
        static string GetMachineId()
        {
            // The result is cached for the process; only the first call reads the registry.
            if (machineIdCache != null) return machineIdCache;
            string guid = "";
            try
            {
                // The 64-bit view is opened explicitly so a 32-bit process reads the same value as
                // a 64-bit one.
                using (var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
                using (var rk = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    if (rk != null) guid = rk.GetValue("MachineGuid") as string ?? "";
            }
            catch { }
            // An empty result (key missing or read failed) falls back to the computer name so a
            // Machine ID is always produced.
            if (guid.Length == 0) guid = Environment.MachineName;
            byte[] h;
            // A fixed prefix is joined to the uppercased GUID before hashing, so the result does
            // not depend on letter case.
            using (var sha = SHA256.Create()) h = sha.ComputeHash(Encoding.UTF8.GetBytes("TPv1|" + guid.ToUpperInvariant()));
            // 8-byte hash rendered as short hex so a human can read it:
            // format XXXX-XXXX-XXXX-XXXX (16 hex chars).
            string hex = BitConverter.ToString(h, 0, 8).Replace("-", "");
            // BitConverter gives "01-23-45-67-89-AB-CD-EF" for 8 bytes; with the dashes removed
            // and regrouped it reads "0123-4567-89AB-CDEF".
            machineIdCache = hex.Substring(0, 4) + "-" + hex.Substring(4, 4) + "-" + hex.Substring(8, 4) + "-" + hex.Substring(12, 4);
            return machineIdCache;
        }

        /// <summary>
        /// Turns base64url text back into bytes: '-' and '_' become '+' and '/', and padding is
        /// restored. A length of 2 mod 4 gets "==", 3 gets "=", and 1 is left for FromBase64String
        /// to throw on, which CheckKey catches.
        /// </summary>
        static byte[] FromB64Url(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            switch (s.Length % 4) { case 2: s += "=="; break; case 3: s += "="; break; }
            return Convert.FromBase64String(s);
        }
        static byte[] HexToBytes(string hex)
        {
            // Reads each pair of hex digits as one byte; an odd trailing digit is dropped by the
            // integer division.
            byte[] b = new byte[hex.Length / 2];
            for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return b;
        }

        // Buy link always carries the machine id directly from THIS PC.
        static string BuyLinkFor() { return BuyUrl + "?m=" + GetMachineId(); }
        /// <summary>
        /// Same as the buy link but on the trial page, with a "#trial" fragment after the Machine
        /// ID.
        /// </summary>
        static string TrialLinkFor() { return TrialUrl + "?m=" + GetMachineId() + "#trial"; }
        /// <summary>
        /// UseShellExecute hands the URL to the shell, which opens the default browser; on failure
        /// the full link is logged so it can be copied by hand.
        /// </summary>
        void OpenBuyPage()
        {
            try { Process.Start(new ProcessStartInfo(BuyLinkFor()) { UseShellExecute = true }); }
            catch (Exception ex) { LogMessage("Could not open the browser. Open this link yourself: " + BuyLinkFor() + "  (" + ex.Message + ")", true); }
        }
        void OpenTrialPage()
        {
            try { Process.Start(new ProcessStartInfo(TrialLinkFor()) { UseShellExecute = true }); }
            catch (Exception ex) { LogMessage("Could not open the browser. Open this link yourself: " + TrialLinkFor() + "  (" + ex.Message + ")", true); }
        }

        // The key is remembered per PC in a plain text file, so it only has to
        // be pasted once. A new indicator starts with the saved key filled in.
        // A typed key that is valid is saved unless an equal or longer valid
        // key is already saved; a valid saved key is used when the typed one
        // is missing or not valid.
        static string SavedKeyFile
        {
            // One file per Windows user under the NinjaTrader user data folder, shared by every
            // chart and every instance.
            get { return Path.Combine(Globals.UserDataDir, "MirrorDeckRotator", "licence.key"); }
        }
        /// <summary>
        /// Any read error gives an empty string, which every caller treats as no saved key.
        /// </summary>
        static string ReadSavedKey()
        {
            try { string f = SavedKeyFile; if (File.Exists(f)) return (File.ReadAllText(f) ?? "").Trim(); } catch { }
            return "";
        }
        /// <summary>
        /// Writes a valid typed key to the shared file unless the file already holds the same key
        /// or a valid one that lasts at least as long.
        /// </summary>
        void SaveKey(string key, DateTime? exp)
        {
            try
            {
                string cur = ReadSavedKey();
                // Ordinal comparison: the same key is not written again, which also stops
                // EvaluateLicense from rewriting it on every chart.
                if (string.Equals(cur, key, StringComparison.Ordinal)) return;
                DateTime? curExp; string curMsg;
                // The saved key is kept when it is valid and has no expiry, or expires on or after
                // the new one. A saved key expiring 20 days after the typed one is kept; a typed
                // key with no expiry replaces a saved key that has one.
                if (cur.Length > 0 && CheckKey(cur, out curExp, out curMsg)
                    && (!curExp.HasValue || (exp.HasValue && curExp.Value >= exp.Value)))
                    return; // keep an equal or longer valid key
                string f = SavedKeyFile;
                // Creates the folder on first use so WriteAllText does not fail; errors are
                // swallowed, so a failed save never changes the licence check in progress.
                Directory.CreateDirectory(Path.GetDirectoryName(f));
                File.WriteAllText(f, key);
            }
            catch { }
        }

        /// <summary>
        /// A key is "ROT1.&lt;payload&gt;.&lt;signature&gt;" with both parts in base64url. The
        /// payload is UTF-8 text split by '|': a product tag, a Machine ID or "*", and an expiry as
        /// yyyyMMdd or "0". On success expiry is the date or null; on failure message says why.
        /// </summary>
        bool CheckKey(string key, out DateTime? expiry, out string message)
        {
            expiry = null; message = "";
            try
            {
                string[] p = key.Split('.');
                // Wrong number of parts or wrong prefix is rejected before any decoding.
                if (p.Length != 3 || p[0] != "ROT1")
                { message = "Licence key not valid for Mirror Deck Rotator: copying is locked. Machine ID " + licMachine; return false; }
                byte[] pl = FromB64Url(p[1]), sig = FromB64Url(p[2]);
                string[] xs = { LicPubX, LicSalesX }, ys = { LicPubY, LicSalesY };
                int kind = -1;
                // 64 bytes is the r and s halves of a 256-bit ECDSA signature, 32 bytes each, the
                // layout ECDsaCng.VerifyData expects; any other length skips verification and
                // fails below.
                if (sig.Length == 64)
                    for (int k = 0; k < 2 && kind < 0; k++)
                    {
                        // The CNG public key blob is 72 bytes: a 4-byte magic value, a 4-byte key
                        // length of 32, then the 32-byte X and 32-byte Y coordinates.
                        byte[] blob = new byte[72];
                        BitConverter.GetBytes(0x31534345).CopyTo(blob, 0); // ECS1
                        BitConverter.GetBytes(32).CopyTo(blob, 4);
                        HexToBytes(xs[k]).CopyTo(blob, 8);
                        HexToBytes(ys[k]).CopyTo(blob, 40);
                        using (CngKey cng = CngKey.Import(blob, CngKeyBlobFormat.EccPublicBlob))
                        using (ECDsaCng key0 = new ECDsaCng(cng))
                        {
                            // VerifyData hashes the payload with SHA-256 before checking the
                            // signature.
                            key0.HashAlgorithm = CngAlgorithm.Sha256;
                            // Remembers which key verified the payload, and the loop stops at the
                            // first match.
                            if (key0.VerifyData(pl, sig)) kind = k;
                        }
                    }
                // Neither key verified the signature.
                if (kind < 0) { message = "Licence key not valid: copying is locked. Machine ID " + licMachine; return false; }
                string[] f = Encoding.UTF8.GetString(pl).Split('|');
                // The signed payload must itself start with ROT1 and have at least three fields,
                // so a signature made for other content is not enough.
                if (f.Length < 3 || f[0] != "ROT1")
                { message = "Licence key not valid for Mirror Deck Rotator: copying is locked."; return false; }
                // A wildcard machine field is only accepted from the first key.
                if (kind == 1 && f[1] == "*") { message = "Licence key not valid: copying is locked."; return false; }
                // Case-insensitive, so "abcd-..." matches "ABCD-..."; "*" matches any PC.
                if (f[1] != "*" && !string.Equals(f[1], licMachine, StringComparison.OrdinalIgnoreCase))
                { message = "This licence key is for another PC: copying is locked. This PC's Machine ID: " + licMachine; return false; }
                // "0" means no expiry: expiry stays null and the key is valid.
                if (f[2] != "0")
                {
                    DateTime ex;
                    if (!DateTime.TryParseExact(f[2], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out ex))
                    { message = "Licence key not valid: copying is locked."; return false; }
                    // Days between the UTC dates, so the expiry day itself still gives 0 and is
                    // valid; the day after gives -1 and is refused.
                    int days = (int)(ex.Date - DateTime.UtcNow.Date).TotalDays;
                    if (days < 0)
                    { message = "Trial / licence expired on " + ex.ToString("yyyy-MM-dd") + ": copying is locked. Use BUY to get a licence."; return false; }
                    expiry = ex.Date;
                    // With an expiry 3 days ahead the message warns "ends in 3 day(s)"; 8 or more
                    // days ahead gives an empty message, which hides licText.
                    message = days <= 7 ? ("Trial / licence ends in " + days + " day(s) (" + ex.ToString("yyyy-MM-dd") + ").") : "";
                    return true;
                }
                return true;
            }
            catch (Exception ex) { message = "Licence check failed (" + ex.Message + "): copying is locked."; return false; }
        }

        /// <summary>
        /// Checks both the typed key and the key saved on this PC, uses the better valid one, and
        /// sets licensed, licExpiry and licMessage. It runs at DataLoaded and again each time COPY
        /// is switched on.
        /// </summary>
        void EvaluateLicense()
        {
            licensed = false; licExpiry = null;
            // Must run before CheckKey, which compares against licMachine and quotes it in
            // messages.
            licMachine = GetMachineId();
            string typed = (LicenseKey ?? "").Trim(), saved = ReadSavedKey();
            DateTime? etyped = null, esaved = null;
            string mtyped = "", msaved = "";
            bool vt = typed.Length > 0 && CheckKey(typed, out etyped, out mtyped);
            // The saved key is only checked separately when it differs from the typed one; an
            // identical key is already covered by vt.
            bool vs = saved.Length > 0 && !string.Equals(saved, typed, StringComparison.Ordinal)
                      && CheckKey(saved, out esaved, out msaved);
            // A valid typed key is offered to the shared file so other charts pick it up.
            if (vt) SaveKey(typed, etyped); // remember for other charts
            if (vt || vs)
            {
                // The saved key wins when the typed one is invalid, or when the typed one has an
                // expiry and the saved one has none or a later one. A typed key ending in 5 days
                // and a saved one ending in 300 days uses the saved one; a typed key with no
                // expiry is always used.
                bool useSaved = vs && (!vt || (etyped.HasValue && (!esaved.HasValue || esaved.Value > etyped.Value)));
                licensed = true;
                licExpiry = useSaved ? esaved : etyped;
                licMessage = useSaved ? msaved : mtyped;
                return;
            }
            // Something was typed but neither key is valid: the typed key's failure message is
            // shown.
            if (typed.Length > 0) { licMessage = mtyped; return; }
            // Nothing typed and the saved key is invalid: it is checked once more to get its
            // failure message.
            if (saved.Length > 0) { licMessage = CheckKey(saved, out esaved, out msaved) ? "" : msaved; return; }
            // No key anywhere: the message gives the Machine ID needed for a trial or purchase.
            licMessage = "No licence key: copying is locked. Machine ID " + licMachine
                + ". Click GET TRIAL for a free 7-day trial key, or BUY."
                + " (Paste a key once: it is remembered on this PC.)";
        }

        // ---------------------------------------------------------------------
        // Trading state
        private readonly object sync = new object();
        /// <summary>
        /// Index order matches rot.Accounts; InitializeAccounts is the only place that adds to it.
        /// </summary>
        private readonly List<FollowerState> followers = new List<FollowerState>();
        // Lock-free snapshot of `followers`, swapped (whole array) whenever the
        // set changes. Reading this from the UI thread never blocks on `sync`.
        private volatile FollowerState[] followerArray = new FollowerState[0];
        /// <summary>
        /// Signed master position per instrument full name, e.g. +2 long or -1 short; updated from
        /// master fills and replaced by each seed.
        /// </summary>
        private readonly Dictionary<string, int> masterPos = new Dictionary<string, int>();
        /// <summary>
        /// Instrument name to the side (+1 or -1) of a master position the copier leaves alone;
        /// EffectiveMaster reports 0 for these.
        /// </summary>
        private readonly Dictionary<string, int> ignoredSign = new Dictionary<string, int>();
        /// <summary>
        /// Instruments seen on any account, by full name; BuildOrdersLocked needs the Instrument
        /// object to create orders and skips names not in here.
        /// </summary>
        private readonly Dictionary<string, Instrument> instruments = new Dictionary<string, Instrument>();
        /// <summary>
        /// Master execution ids already handled, so a repeated execution event is not copied twice.
        /// </summary>
        private readonly RecentIds processedIds = new RecentIds();
        /// <summary>
        /// Newest first, at most three lines, shown in red under the table.
        /// </summary>
        private readonly List<string> recentIssues = new List<string>();
        /// <summary>
        /// Identifies this instance in activeMasters.
        /// </summary>
        private readonly string instanceId = Guid.NewGuid().ToString("N");
        private readonly RotCore rot = new RotCore();

        // Bookkeeping counters (statistics panel)
        private long orderSeq;
        /// <summary>
        /// Changed through Interlocked because fills, rejections and submits arrive on different
        /// threads.
        /// </summary>
        private long sentOrders, followerFills, rejectedOrders;
        private DateTime? lastCopyTime;
        /// <summary>
        /// True when another instance in this process already holds this master; this instance then
        /// hooks no fill events and refuses to copy.
        /// </summary>
        private bool duplicateBlocked;
        /// <summary>
        /// The master name this instance registered; CleanupResources removes it only if this
        /// instance still owns it.
        /// </summary>
        private string registeredMaster;
        /// <summary>
        /// Static, so the risk dialog is shown once per NinjaTrader session across all instances.
        /// </summary>
        static bool riskAcceptedThisSession;
        private static readonly object guardLock = new object();
        /// <summary>
        /// Static map of master account name to owning instanceId, shared by every instance in the
        /// process and guarded by guardLock.
        /// </summary>
        private static readonly Dictionary<string, string> activeMasters = new Dictionary<string, string>();

        /// <summary>
        /// Volatile because the UI thread switches it and the account event and timer threads test
        /// it without the lock.
        /// </summary>
        private volatile bool copyEnabled;
        private Account masterAccount;

        // Rule timer and saved state
        private System.Threading.Timer ruleTimer;
        /// <summary>
        /// 0 or 1, swapped with Interlocked.Exchange at the start of each tick so a slow tick makes
        /// the next one return straight away.
        /// </summary>
        private int ruleBusy;
        /// <summary>
        /// Set whenever the rotation changes; the rule timer saves when it sees it set, and a
        /// failed save sets it again so the next tick retries.
        /// </summary>
        private volatile bool stateDirty;
        /// <summary>
        /// Static, so saves and loads are serialised across all instances in the process.
        /// </summary>
        private static readonly object stateFileLock = new object();

        /// <summary>
        /// Remembers the most recent 2000 ids; Count and Add work on the set, and the queue records
        /// the order in which to forget them.
        /// </summary>
        private class RecentIds
        {
            readonly HashSet<string> set = new HashSet<string>();
            readonly Queue<string> order = new Queue<string>();
            public int Count { get { return set.Count; } }
            /// <summary>Returns false when already seen</summary>
            public bool Add(string id)
            {
                // HashSet.Add returns false for an id already present, which is how a repeated
                // event is recognised.
                if (!set.Add(id)) return false;
                order.Enqueue(id);
                // The oldest id is forgotten once more than 2000 are held, so memory stays
                // bounded; an id older than the last 2000 would be accepted again.
                if (order.Count > 2000) set.Remove(order.Dequeue());
                return true;
            }
            public void Clear() { set.Clear(); order.Clear(); }
        }

        /// <summary>
        /// One copier order being worked: SignedQty is the size it was sent with (positive buys,
        /// negative sells), and FilledSigned adds up its fills as they arrive.
        /// </summary>
        private class PendingOrder
        {
            public string Name, Instrument;
            public int SignedQty, FilledSigned;
            public bool Terminal;
            public DateTime TerminalAt;
        }

        private class FollowerState
        {
            public Account Acc;
            /// <summary>
            /// Signed holding per instrument name, from the last seed plus every fill seen since,
            /// whether or not the copier sent the order.
            /// </summary>
            public readonly Dictionary<string, int> Filled = new Dictionary<string, int>();
            /// <summary>
            /// Orders sent and not yet forgotten, keyed by order name; Have counts their unfilled
            /// remainder.
            /// </summary>
            public readonly Dictionary<string, PendingOrder> Pending = new Dictionary<string, PendingOrder>();
            /// <summary>
            /// Execution ids already applied to this follower, so a repeated fill is not counted
            /// twice.
            /// </summary>
            public readonly RecentIds SeenExecutions = new RecentIds();
            /// <summary>
            /// Set to "disconnected", "submit failed", "rejected" or "cancelled" by the code that
            /// meets the problem; ApplySeedLocked (SYNC or COPY ON) clears it.
            /// </summary>
            public string Issue; // what went wrong at this follower, null = fine
            /// <summary>
            /// Volatile because RefreshConnectionStates writes it from the timer, the master fill
            /// handler and the UI thread.
            /// </summary>
            public volatile bool Disconnected;
            /// <summary>
            /// The same object is held in rot.Accounts, so rotation changes are seen here directly.
            /// </summary>
            public RotAccount R = new RotAccount();

            /// <summary>
            /// What the follower will hold once its in-flight orders finish: filled position plus
            /// the unfilled part of each pending order. With Filled +1 and a pending Buy of 2 that
            /// has filled 1, it returns 1 + (2 - 1) = 2, so the fill is not counted twice.
            /// </summary>
            public int Have(string key)
            {
                int v; Filled.TryGetValue(key, out v);
                foreach (var po in Pending.Values)
                    if (po.Instrument == key) v += po.SignedQty - po.FilledSigned;
                return v;
            }
        }

        /// <summary>
        /// An order decided under sync and sent later by SubmitAll, once the lock is released.
        /// </summary>
        private class PendingSubmit
        {
            public FollowerState Follower;
            public Instrument Instrument;
            public OrderAction Action;
            public int Qty;
            public string Name;
        }

        // A full snapshot of every position, read outside the lock.
        // The NinjaScript API can throw while reading positions (disposed account,
        // license revoked...), so it must never be called from inside `sync` itself.
        private class SeedSnapshot
        {
            /// <summary>
            /// Signed master positions by instrument name, taken by TakeSeed.
            /// </summary>
            public Dictionary<string, int> Master = new Dictionary<string, int>();
            /// <summary>
            /// Signed positions for each follower, keyed by its FollowerState.
            /// </summary>
            public Dictionary<FollowerState, Dictionary<string, int>> Followers = new Dictionary<FollowerState, Dictionary<string, int>>();
            /// <summary>
            /// Every instrument seen on any account during the read, merged into instruments when
            /// the seed is applied.
            /// </summary>
            public Dictionary<string, Instrument> Instruments = new Dictionary<string, Instrument>();
        }

        // =====================================================================

        protected override void OnBarUpdate() { }

        // ---------------------------------------------------------------------
        #region Properties - licence

        [Display(Name = "Licence Key", Description = "Paste the licence key you received (trial or purchase). You only need to do this once per PC: a valid key is remembered (saved as plain text in Documents\\NinjaTrader 8\\MirrorDeckRotator\\licence.key) and used on every chart where this box is empty. Without a valid key the dashboard works but copying is locked.", Order = 1, GroupName = "0. Licence")]
        public string LicenseKey { get; set; }

        /// <summary>
        /// Computed on each read and never saved with the workspace; the empty setter lets the
        /// property grid show it.
        /// </summary>
        [XmlIgnore]
        [Display(Name = "Machine ID", Description = "An anonymous code derived from this PC (a one-way hash; it cannot be turned back into any PC details). It is only sent to us if you click Buy, and only used to make your key for this PC.", Order = 2, GroupName = "0. Licence")]
        public string MachineId { get { return GetMachineId(); } set { } }

        /// <summary>
        /// Built from the Machine ID on each read; the setter ignores input.
        /// </summary>
        [XmlIgnore]
        [Display(Name = "Buy link", Description = "Copy this link into your browser to buy a licence. It contains your Machine ID, an anonymous code derived from this PC that is only used to make your key. Nothing is sent unless you open the link.", Order = 3, GroupName = "0. Licence")]
        public string BuyLink { get { return BuyLinkFor(); } set { } }

        /// <summary>
        /// Ticking the box in the property grid calls the setter with true and opens the page; the
        /// getter always returns false, so the box never stays ticked.
        /// </summary>
        [XmlIgnore]
        [Display(Name = "Open purchase page", Description = "Tick to open the purchase page in your browser. Your Machine ID is sent to us in the link only when you do this, and is only used to make your key.", Order = 4, GroupName = "0. Licence")]
        public bool OpenPurchasePage { get { return false; } set { if (value) OpenBuyPage(); } }

        /// <summary>
        /// Same tick-to-open pattern as OpenPurchasePage, for the trial page.
        /// </summary>
        [XmlIgnore]
        [Display(Name = "Open trial page", Description = "Tick to open the page where you get a free 7-day trial key. Your Machine ID is sent to us in the link only when you do this, and is only used to make your key and to allow one trial per PC.", Order = 5, GroupName = "0. Licence")]
        public bool OpenTrialPageTick { get { return false; } set { if (value) OpenTrialPage(); } }
        #endregion

        #region Properties - master / followers
        /// <summary>
        /// InitializeAccounts looks this name up in Account.All by exact match; a name not found is
        /// logged and nothing is copied.
        /// </summary>
        [NinjaScriptProperty]
        [TypeConverter(typeof(AccountNameConverter))]
        [Display(Name = "Master Account (Copy From)", Order = 1, GroupName = "1. Master Account")]
        public string MasterAccountName { get; set; }

        /// <summary>
        /// Followers are read in the order 1 to 20, which is the round-robin order; a blank slot is
        /// skipped, and the master or a repeated account is ignored.
        /// </summary>
        [NinjaScriptProperty]
        [TypeConverter(typeof(AccountNameConverter))]
        [Display(Name = "Follower 1", Order = 1, GroupName = "2. Follower Accounts")]
        public string Account1 { get; set; }

        [NinjaScriptProperty]
        [TypeConverter(typeof(AccountNameConverter))]
        [Display(Name = "Follower 2", Order = 2, GroupName = "2. Follower Accounts")]
        public string Account2 { get; set; }

        [NinjaScriptProperty]
        [TypeConverter(typeof(AccountNameConverter))]
        [Display(Name = "Follower 3", Order = 3, GroupName = "2. Follower Accounts")]
        public string Account3 { get; set; }

        [NinjaScriptProperty]
        [TypeConverter(typeof(AccountNameConverter))]
        [Display(Name = "Follower 4", Order = 4, GroupName = "2. Follower Accounts")]
        public string Account4 { get; set; }

        [NinjaScriptProperty]
        [TypeConverter(typeof(AccountNameConverter))]
        [Display(Name = "Follower 5", Order = 5, GroupName = "2. Follower Accounts")]
        public string Account5 { get; set; }

        [NinjaScriptProperty]
        [TypeConverter(typeof(AccountNameConverter))]
        [Display(Name = "Follower 6", Order = 6, GroupName = "2. Follower Accounts")]
        public string Account6 { get; set; }

        [NinjaScriptProperty]
        [TypeConverter(typeof(AccountNameConverter))]
        [Display(Name = "Follower 7", Order = 7, GroupName = "2. Follower Accounts")]
        public string Account7 { get; set; }

        [NinjaScriptProperty]
        [TypeConverter(typeof(AccountNameConverter))]
        [Display(Name = "Follower 8", Order = 8, GroupName = "2. Follower Accounts")]
        public string Account8 { get; set; }

        [NinjaScriptProperty]
        [TypeConverter(typeof(AccountNameConverter))]
        [Display(Name = "Follower 9", Order = 9, GroupName = "2. Follower Accounts")]
        public string Account9 { get; set; }

        [NinjaScriptProperty]
        [TypeConverter(typeof(AccountNameConverter))]
        [Display(Name = "Follower 10", Order = 10, GroupName = "2. Follower Accounts")]
        public string Account10 { get; set; }

        [NinjaScriptProperty]
        [TypeConverter(typeof(AccountNameConverter))]
        [Display(Name = "Follower 11", Order = 11, GroupName = "2. Follower Accounts")]
        public string Account11 { get; set; }

        [NinjaScriptProperty]
        [TypeConverter(typeof(AccountNameConverter))]
        [Display(Name = "Follower 12", Order = 12, GroupName = "2. Follower Accounts")]
        public string Account12 { get; set; }

        [NinjaScriptProperty]
        [TypeConverter(typeof(AccountNameConverter))]
        [Display(Name = "Follower 13", Order = 13, GroupName = "2. Follower Accounts")]
        public string Account13 { get; set; }

        [NinjaScriptProperty]
        [TypeConverter(typeof(AccountNameConverter))]
        [Display(Name = "Follower 14", Order = 14, GroupName = "2. Follower Accounts")]
        public string Account14 { get; set; }

        [NinjaScriptProperty]
        [TypeConverter(typeof(AccountNameConverter))]
        [Display(Name = "Follower 15", Order = 15, GroupName = "2. Follower Accounts")]
        public string Account15 { get; set; }

        [NinjaScriptProperty]
        [TypeConverter(typeof(AccountNameConverter))]
        [Display(Name = "Follower 16", Order = 16, GroupName = "2. Follower Accounts")]
        public string Account16 { get; set; }

        [NinjaScriptProperty]
        [TypeConverter(typeof(AccountNameConverter))]
        [Display(Name = "Follower 17", Order = 17, GroupName = "2. Follower Accounts")]
        public string Account17 { get; set; }

        [NinjaScriptProperty]
        [TypeConverter(typeof(AccountNameConverter))]
        [Display(Name = "Follower 18", Order = 18, GroupName = "2. Follower Accounts")]
        public string Account18 { get; set; }

        [NinjaScriptProperty]
        [TypeConverter(typeof(AccountNameConverter))]
        [Display(Name = "Follower 19", Order = 19, GroupName = "2. Follower Accounts")]
        public string Account19 { get; set; }

        [NinjaScriptProperty]
        [TypeConverter(typeof(AccountNameConverter))]
        [Display(Name = "Follower 20", Order = 20, GroupName = "2. Follower Accounts")]
        public string Account20 { get; set; }
        #endregion

        #region Properties - rotation
        /// <summary>
        /// Read through Rules() at each check, so a change applies from the next pick.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Rotation mode", Description = "EveryTrade: each new trade goes to the next account(s). EveryDay: the same account(s) all day. UntilLimit: the same account(s) until a limit is reached.", Order = 1, GroupName = "3. Rotation")]
        public MdrRotationMode RotationMode { get; set; }

        /// <summary>
        /// Rules() raises it to at least 1 even if 0 is stored.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1, 20)]
        [Display(Name = "Accounts per turn", Description = "How many followers receive each trade.", Order = 2, GroupName = "3. Rotation")]
        public int AccountsPerTurn { get; set; }

        /// <summary>
        /// Compared with the account value minus its value when the rotation started or was last
        /// reset.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 1000000)]
        [Display(Name = "Profit target per account ($, 0 = off)", Description = "Counted from the start of the rotation. The account is then marked passed.", Order = 3, GroupName = "3. Rotation")]
        public double ProfitTargetPerAccount { get; set; }

        /// <summary>
        /// Same base as the profit target; an account at or below -MaxLoss becomes Stopped.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 1000000)]
        [Display(Name = "Max loss per account ($, 0 = off)", Description = "Counted from the start of the rotation. This is NOT your firm trailing drawdown: set it well inside it.", Order = 4, GroupName = "3. Rotation")]
        public double MaxLossPerAccount { get; set; }

        [NinjaScriptProperty]
        [Range(0, 1000000)]
        [Display(Name = "Daily profit stop ($, 0 = off)", Description = "The account sits out the rest of the trading day.", Order = 5, GroupName = "3. Rotation")]
        public double DailyProfitStop { get; set; }

        [NinjaScriptProperty]
        [Range(0, 1000000)]
        [Display(Name = "Daily loss stop ($, 0 = off)", Description = "The account sits out the rest of the trading day.", Order = 6, GroupName = "3. Rotation")]
        public double DailyLossStop { get; set; }

        /// <summary>
        /// Counted in turns served, which StartTurn adds when the master leaves flat.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 1000)]
        [Display(Name = "Max trades per account per day (0 = off)", Description = "A trade starts when the master leaves flat.", Order = 7, GroupName = "3. Rotation")]
        public int MaxTradesPerAccountPerDay { get; set; }

        /// <summary>
        /// When off, an account past its limit stays in the current turn and follows the master
        /// out; it is only left out of later turns.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Close the position when a limit is hit", Description = "Closes that follower at market once the limit is seen (checked every second; the fill can be worse than the limit). Off: it leaves when the master does.", Order = 8, GroupName = "3. Rotation")]
        public bool FlattenOnLimit { get; set; }

        /// <summary>
        /// Read by TradingDay on every check; see the trace there for 1800.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 2359)]
        [Display(Name = "New trading day starts at (HHmm, PC time)", Description = "1800 = 6 PM. Enter the time on this PC that equals 6 PM New York.", Order = 9, GroupName = "3. Rotation")]
        public int NewDayStartsAt { get; set; }
        #endregion

        #region Properties - copying
        /// <summary>
        /// When off, only fills whose instrument full name equals the chart instrument's full name
        /// are copied.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Copy All Instruments", Description = "When enabled, copies trades for all instruments from the master account. When disabled, only the chart instrument.", Order = 1, GroupName = "4. Copy settings")]
        public bool CopyAllInstruments { get; set; }

        /// <summary>
        /// When off, TargetFor copies the master quantity one to one.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Use Quantity Multiplier", Order = 3, GroupName = "4. Copy settings")]
        public bool UseQuantityMultiplier { get; set; }

        /// <summary>
        /// The multiplier applies to the master's whole position: master 3 at 0.5 gives 1.5, which
        /// rounds away from zero to 2.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0.1, 10.0)]
        [Display(Name = "Quantity Multiplier", Description = "Follower position = master position x multiplier, rounded once on the total (not per fill).", Order = 4, GroupName = "4. Copy settings")]
        public double QuantityMultiplier { get; set; }

        /// <summary>
        /// With multiplier 0.3 a master position of 1 gives 0.3, which rounds to 0; this raises it
        /// to 1.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "At least 1 contract when the master is in a trade", Description = "With a multiplier below 1, a small master position would round to 0. When on, followers hold at least 1.", Order = 5, GroupName = "4. Copy settings")]
        public bool MinOneContract { get; set; }

        /// <summary>
        /// Applied after the multiplier and the one-contract rule, so it is the final cap.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1, 1000)]
        [Display(Name = "Max Position Per Account", Description = "Cap on the follower's position (contracts) per instrument.", Order = 6, GroupName = "4. Copy settings")]
        public int MaxQuantityPerAccount { get; set; }

        /// <summary>
        /// The sent, filled and rejected counts only appear after the first order has been sent.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Show Statistics", Order = 7, GroupName = "4. Copy settings")]
        public bool ShowStatistics { get; set; }

        /// <summary>
        /// Messages logged with always set print even when this is off.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Log to Output Window", Order = 8, GroupName = "4. Copy settings")]
        public bool LogToOutput { get; set; }
        #endregion

        #region Properties - display
        /// <summary>
        /// Read once by CreatePanel; a change only applies when the panel is built again.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Panel Location", Description = "Where the Mirror Deck panel is displayed. Re-apply the indicator after changing.", Order = 1, GroupName = "5. Panel")]
        public MdrPanelLocation PanelLocation { get; set; }

        /// <summary>
        /// UpdatePanel and BuildPanelRoot use at least 8, whatever is stored.
        /// </summary>
        [NinjaScriptProperty]
        [Range(8, 20)]
        [Display(Name = "Panel Font Size", Order = 2, GroupName = "5. Panel")]
        public int PanelFontSize { get; set; }

        /// <summary>
        /// Set by dragging the resize grip; BuildPanelRoot resets any NaN or out-of-range value to
        /// 1.
        /// </summary>
        [Browsable(false)]
        public double PanelScale { get; set; } // remembered by dragging the grip, not in the dialog

        /// <summary>
        /// Toggled by the hide button; ApplyPanelMode and BuyTrialVisibility read it.
        /// </summary>
        [Browsable(false)]
        public bool PanelHidden { get; set; } // the ▲ / ▼ button: hide everything but the copy button
        #endregion

        #region Properties - notice
        /// <summary>
        /// Fixed text for the property grid; the setter ignores input.
        /// </summary>
        [XmlIgnore]
        [ReadOnly(true)]
        [Display(Name = "Notice", Description = "Use at your own decision and risk. No warranty, no financial advice; the author is not responsible for any loss. Followers receive market orders and can fill at different prices. Test on Sim accounts first and check your prop firm's rules on trade copying.", Order = 1, GroupName = "6. About")]
        public string Notice { get { return "Use at your own decision and risk."; } set { } }
        #endregion

        // On-chart panel (WPF panel added to the chart, default TopLeft).
        private Border panelRoot;
        private Grid rootGrid, headerGrid;
        private StackPanel bodyPanel;
        private TextBlock titleText;
        private Button hideButton;
        private Thumb resizeGrip;
        private ScaleTransform panelScaleTx;
        /// <summary>
        /// Mouse X and scale captured when a drag starts; each DragDelta works from these, so small
        /// moves do not add up rounding.
        /// </summary>
        private double dragStartX, dragStartScale;
        private Grid tableGrid;
        private Button copyButton;
        private Button syncButton, flattenButton, nextButton, resetButton, buyButton, trialButton;
        private TextBlock licText;
        private TextBlock statusText;
        private TextBlock issueText;
        private TextBlock noticeText;
        private DispatcherTimer refreshTimer;
        private Dispatcher panelDispatcher;
        /// <summary>
        /// True between CreatePanel and DisposePanel; UpdatePanel returns while it is false.
        /// </summary>
        private bool panelActive;
        /// <summary>
        /// Tells DisposePanel whether the panel sits in the chart's UserControlCollection or in the
        /// Chart Trader grid.
        /// </summary>
        private bool inUserControls;
        /// <summary>
        /// The location actually used, which is TopLeft when the Chart Trader could not be found.
        /// </summary>
        private MdrPanelLocation activeLocation;
        private NinjaTrader.Gui.Chart.Chart chartWindow;
        private ChartTrader chartTrader;
        private Grid chartTraderGrid;
        /// <summary>
        /// The row appended to the Chart Trader grid, so DisposePanel removes exactly that row.
        /// </summary>
        private RowDefinition addedRow;

        /// <summary>
        /// Runs on the chart's UI thread, queued from the Historical state; builds the panel,
        /// places it, then starts the one-second redraw timer.
        /// </summary>
        private void CreatePanel()
        {
            // Guards against a second build and against building after termination.
            if (panelActive || ChartControl == null || State == State.Terminated)
                return;

            BuildPanelRoot();
            activeLocation = PanelLocation;

            if (activeLocation == MdrPanelLocation.UnderChartTrader)
            {
                // When the Chart Trader cannot host the panel, it goes to the top-left corner of
                // the chart instead.
                if (!HostUnderChartTrader())
                {
                    LogMessage("Chart Trader not found (is it open?). Falling back to TopLeft.", false);
                    activeLocation = MdrPanelLocation.TopLeft;
                    HostOnChart(activeLocation);
                }
            }
            else
            {
                HostOnChart(activeLocation);
            }

            panelActive = true;
            ApplyPanelMode();
            // A DispatcherTimer on the chart's dispatcher ticks on the UI thread, so UpdatePanel
            // can touch WPF controls directly; Background priority lets input and rendering go
            // first.
            refreshTimer = new DispatcherTimer(DispatcherPriority.Background, ChartControl.Dispatcher);
            refreshTimer.Interval = TimeSpan.FromMilliseconds(1000);
            refreshTimer.Tick += (s, e) => UpdatePanel();
            refreshTimer.Start();
            // First paint straight away instead of one second later.
            UpdatePanel();
            LogMessage("Mirror Deck Rotator panel created at " + activeLocation + ". Copying is OFF until you switch it on. " + ShortNotice, false);
        }

        /// <summary>
        /// Button text is one point smaller than the panel font; the caller can override size,
        /// width and padding afterwards.
        /// </summary>
        private Button MakeButton(string text, Brush bg, string tip, double fs)
        {
            return new Button
            {
                Content = text, Foreground = Brushes.White, Background = bg,
                BorderBrush = PanelBorder, FontWeight = FontWeights.Bold,
                FontSize = fs - 1, Padding = new Thickness(8, 2, 8, 2),
                Margin = new Thickness(6, 0, 0, 0), Cursor = Cursors.Hand, ToolTip = tip
            };
        }

        /// <summary>
        /// Builds the whole control tree without attaching it; HostOnChart or HostUnderChartTrader
        /// then places panelRoot.
        /// </summary>
        private void BuildPanelRoot()
        {
            // The minimum of 8 keeps fs - 2 (used by the notice) readable.
            double fs = Math.Max(8, PanelFontSize);

            // --- Header row: title, status, buttons ---
            var header = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            headerGrid = header;
            // Ten columns: title, status (the only star column, so it takes the spare width),
            // copy, sync, flatten, next, reset, trial (7), buy (8) and hide (9).
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            titleText = new TextBlock
            {
                Text = "MIRROR DECK ROTATOR 1.1", Foreground = GoldBrush,
                FontWeight = FontWeights.Bold, FontSize = fs + 1,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 10, 0)
            };
            Grid.SetColumn(titleText, 0);
            header.Children.Add(titleText);

            statusText = new TextBlock
            {
                Foreground = TextDim, FontSize = fs - 1,
                VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(statusText, 1);
            header.Children.Add(statusText);

            // Initial text only; RefreshButtonAppearance replaces it with LOCKED when there is no
            // licence.
            copyButton = MakeButton(copyEnabled ? "COPYING" : "COPY OFF", copyEnabled ? BtnOn : BtnOff,
                "Click to switch trade copying on or off", fs);
            copyButton.MinWidth = 84; copyButton.FontSize = fs;
            copyButton.Click += OnCopyButtonClick;
            Grid.SetColumn(copyButton, 2);
            header.Children.Add(copyButton);

            syncButton = MakeButton("SYNC", BtnNeutral,
                "Re-read every account and bring the followers back in line with the master (only while copying is on). Use when nothing is in flight.", fs);
            syncButton.Click += OnSyncButtonClick;
            Grid.SetColumn(syncButton, 3);
            header.Children.Add(syncButton);

            flattenButton = MakeButton("FLATTEN FOLLOWERS", BtnOff,
                "Switch copying off and close every follower position (the master is not touched)", fs);
            flattenButton.Click += OnFlattenButtonClick;
            Grid.SetColumn(flattenButton, 4);
            header.Children.Add(flattenButton);

            nextButton = MakeButton("NEXT", BtnNeutral,
                "Skip to the next account(s). Only while the master is flat.", fs);
            nextButton.Click += OnNextButtonClick;
            Grid.SetColumn(nextButton, 5);
            header.Children.Add(nextButton);

            resetButton = MakeButton("RESET", BtnNeutral,
                "Start the rotation again: every account becomes available and its profit and loss are counted from now. Only while copying is off.", fs);
            resetButton.Click += OnResetButtonClick;
            Grid.SetColumn(resetButton, 6);
            header.Children.Add(resetButton);

            buyButton = MakeButton("BUY / GET KEY", BtnOn,
                "Opens the Mirror Deck Rotator purchase page. Your Machine ID (an anonymous code derived from this PC) is sent to us in the link only when you click, and is only used to make your key.", fs);
            buyButton.Click += OnBuyClick;
            // Shown only while there is no valid licence and the panel is not hidden.
            buyButton.Visibility = BuyTrialVisibility();
            Grid.SetColumn(buyButton, 8);
            header.Children.Add(buyButton);

            trialButton = MakeButton("GET TRIAL", BtnNeutral,
                "Opens the Mirror Deck Rotator page where you get a free 7-day trial key instantly. Your Machine ID (an anonymous code derived from this PC) is sent to us in the link only when you click, and is only used to make your key and to allow one trial per PC.", fs);
            trialButton.Click += OnTrialClick;
            trialButton.Visibility = BuyTrialVisibility();
            Grid.SetColumn(trialButton, 7);
            header.Children.Add(trialButton);

            hideButton = MakeButton(PanelHidden ? "▼" : "▲", BtnNeutral,
                PanelHidden ? "Show the panel" : "Hide the panel (only the copy button stays, and copying keeps working)", fs);
            hideButton.MinWidth = 26; hideButton.Padding = new Thickness(6, 2, 6, 2);
            hideButton.Click += OnHideButtonClick;
            Grid.SetColumn(hideButton, 9);
            header.Children.Add(hideButton);

            // --- Table ---
            tableGrid = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch };

            // Collapsed until UpdateStatusText finds a non-empty licMessage.
            licText = new TextBlock
            {
                Foreground = GoldBrush, FontSize = fs, FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 6, 2, 0),
                MaxWidth = 640, Visibility = Visibility.Collapsed
            };
            issueText = new TextBlock
            {
                Foreground = RedBrush, FontSize = fs - 1, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2, 6, 2, 0), Visibility = Visibility.Collapsed
            };
            noticeText = new TextBlock
            {
                Text = ShortNotice, Foreground = TextDim, FontSize = fs - 2,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 6, 2, 0), MaxWidth = 640
            };

            // Everything under the header; the hide button collapses it in one step.
            bodyPanel = new StackPanel { Orientation = Orientation.Vertical };
            bodyPanel.Children.Add(tableGrid);
            bodyPanel.Children.Add(licText);
            bodyPanel.Children.Add(issueText);
            bodyPanel.Children.Add(noticeText);

            var stack = new StackPanel { Orientation = Orientation.Vertical };
            stack.Children.Add(header);
            stack.Children.Add(bodyPanel);

            // A Grid so the resize grip added later can lie over the bottom corner of the same
            // cell.
            rootGrid = new Grid();
            rootGrid.Children.Add(stack);

            panelRoot = new Border
            {
                Background = PanelBg, BorderBrush = PanelBorder, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6), Padding = new Thickness(8),
                Child = rootGrid,
            };
            double scale = PanelScale;
            // A NaN or out-of-range saved scale falls back to 1, the same bounds the drag uses.
            if (double.IsNaN(scale) || scale < 0.6 || scale > 2.5) scale = 1.0;
            panelScaleTx = new ScaleTransform(scale, scale);
            panelRoot.LayoutTransform = panelScaleTx;
        }

        /// <summary>
        /// Places the panel in a chart corner through the overlay collection and adds the resize
        /// grip.
        /// </summary>
        private void HostOnChart(MdrPanelLocation loc)
        {
            // Left corners end up with 8 on every side; the bottom and right corners get extra
            // room below.
            panelRoot.Margin = new Thickness(8);
            panelRoot.HorizontalAlignment = (loc == MdrPanelLocation.TopRight || loc == MdrPanelLocation.BottomRight)
                ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            panelRoot.VerticalAlignment = (loc == MdrPanelLocation.BottomLeft || loc == MdrPanelLocation.BottomRight)
                ? VerticalAlignment.Bottom : VerticalAlignment.Top;

            // Leave room for the hosting TAB at the chart bottom so it is not covered.
            if (loc == MdrPanelLocation.BottomLeft || loc == MdrPanelLocation.BottomRight)
                panelRoot.Margin = new Thickness(8, 8, 8, 30);

            // Leave room for the price scale on the right (at least 60 px), so the panel never covers it.
            if (loc == MdrPanelLocation.TopRight || loc == MdrPanelLocation.BottomRight)
                panelRoot.Margin = new Thickness(8, panelRoot.Margin.Top, 60, panelRoot.Margin.Bottom);

            // The chart's overlay collection for NinjaScript controls; DisposePanel removes the
            // panel from it again.
            UserControlCollection.Add(panelRoot);
            inUserControls = true;

            bool right = loc == MdrPanelLocation.TopRight || loc == MdrPanelLocation.BottomRight;
            // The grip sits in the corner away from the anchored side: a right-anchored panel
            // grows to the left, so its grip is bottom-left.
            resizeGrip = new Thumb
            {
                Width = 14, Height = 14,
                HorizontalAlignment = right ? HorizontalAlignment.Left : HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Cursor = right ? Cursors.SizeNESW : Cursors.SizeNWSE,
                ToolTip = "Drag to resize the panel",
            };
            // a visible grip corner, drawn in code (no external resources)
            var gripTemplate = new ControlTemplate(typeof(Thumb));
            var grip = new FrameworkElementFactory(typeof(System.Windows.Shapes.Polygon));
            grip.SetValue(System.Windows.Shapes.Polygon.PointsProperty,
                right ? new PointCollection(new[] { new Point(0, 0), new Point(14, 14), new Point(0, 14) })
                      : new PointCollection(new[] { new Point(14, 0), new Point(14, 14), new Point(0, 14) }));
            grip.SetValue(System.Windows.Shapes.Polygon.FillProperty, TextDim);
            gripTemplate.VisualTree = grip;
            resizeGrip.Template = gripTemplate;
            // Mirror the dragging for left / right panels, so the panel grows
            // from its own corner.
            int dir = right ? -1 : 1;
            // Records where the drag began and the scale at that moment.
            resizeGrip.DragStarted += (s, e) =>
            {
                dragStartX = Mouse.GetPosition(ChartControl).X;
                dragStartScale = panelScaleTx != null ? panelScaleTx.ScaleX : 1.0;
            };
            resizeGrip.DragDelta += (s, e) =>
            {
                if (panelScaleTx == null) return;
                // The horizontal move is mirrored for right-anchored panels. Starting at 1.0 on a
                // left panel, dragging 150 px right gives 1.0 + 150 / 300 = 1.5.
                double deltaX = (Mouse.GetPosition(ChartControl).X - dragStartX) * dir;
                // 300 px of drag = one whole step of scale, between 0.6 and 2.5.
                double v = Math.Max(0.6, Math.Min(2.5, dragStartScale + deltaX / 300.0));
                // Applied to both axes so the panel keeps its shape.
                panelScaleTx.ScaleX = v; panelScaleTx.ScaleY = v;
                PanelScale = v; // remembered per chart
            };
            // Added to rootGrid after the content, so it draws over the panel's corner.
            rootGrid.Children.Add(resizeGrip);
        }

        // Tries to put the panel BELOW the Chart Trader instead. Returns false
        // when that is not possible (Chart Trader not open, its content is not a
        // grid...), in which case the caller falls back to TopLeft.
        private bool HostUnderChartTrader()
        {
            // The chart window is found from the chart control's parent; any other kind of window
            // ends the attempt.
            chartWindow = Window.GetWindow(ChartControl.Parent) as NinjaTrader.Gui.Chart.Chart;
            if (chartWindow == null) return false;
            // Looked up by element name; null when the Chart Trader is not open.
            chartTrader = chartWindow.FindFirst("ChartWindowChartTraderControl") as ChartTrader;
            if (chartTrader == null) return false;
            chartTraderGrid = chartTrader.Content as Grid;
            if (chartTraderGrid == null) return false;

            // An extra Auto-height row at the bottom of the Chart Trader grid holds the panel, in
            // the last row and first column.
            addedRow = new RowDefinition { Height = GridLength.Auto };
            chartTraderGrid.RowDefinitions.Add(addedRow);
            panelRoot.Margin = new Thickness(2, 4, 2, 4);
            panelRoot.HorizontalAlignment = HorizontalAlignment.Stretch;
            panelRoot.VerticalAlignment = VerticalAlignment.Top;
            chartTraderGrid.Children.Add(panelRoot);
            Grid.SetRow(panelRoot, chartTraderGrid.RowDefinitions.Count - 1);
            Grid.SetColumn(panelRoot, 0);
            // Tells DisposePanel to remove the panel and row from the Chart Trader grid, not from
            // the overlay collection.
            inUserControls = false;
            return true;
        }

        /// <summary>
        /// Stops the redraw timer, unhooks the button handlers, detaches the panel from wherever it
        /// was placed and drops every control reference.
        /// </summary>
        private void DisposePanel()
        {
            if (refreshTimer != null) { refreshTimer.Stop(); refreshTimer = null; }
            if (copyButton != null) copyButton.Click -= OnCopyButtonClick;
            if (syncButton != null) syncButton.Click -= OnSyncButtonClick;
            if (flattenButton != null) flattenButton.Click -= OnFlattenButtonClick;
            if (buyButton != null) buyButton.Click -= OnBuyClick;
            if (trialButton != null) trialButton.Click -= OnTrialClick;
            if (nextButton != null) nextButton.Click -= OnNextButtonClick;
            if (resetButton != null) resetButton.Click -= OnResetButtonClick;
            if (hideButton != null) hideButton.Click -= OnHideButtonClick;
            if (panelRoot != null)
            {
                try
                {
                    if (inUserControls) UserControlCollection.Remove(panelRoot);
                    else if (chartTraderGrid != null)
                    {
                        chartTraderGrid.Children.Remove(panelRoot);
                        // Removes only the row this indicator added, leaving the Chart Trader's
                        // own rows.
                        if (addedRow != null) chartTraderGrid.RowDefinitions.Remove(addedRow);
                    }
                }
                catch (Exception ex) { LogMessage("Panel removal: " + ex.Message, false); }
            }
            panelRoot = null; rootGrid = null; headerGrid = null; bodyPanel = null;
            titleText = null; hideButton = null; resizeGrip = null; panelScaleTx = null;
            tableGrid = null; copyButton = null; syncButton = null; flattenButton = null; nextButton = null; resetButton = null;
            statusText = null;
            issueText = null; licText = null; buyButton = null; trialButton = null; noticeText = null;
            addedRow = null; chartTraderGrid = null; chartTrader = null; chartWindow = null;
            // Any UpdatePanel still queued on the dispatcher then returns at once.
            panelActive = false;
        }

        /// <summary>
        /// Turns NaN, infinity and double.MaxValue into 0, so callers only ever see finite numbers.
        /// </summary>
        private double SafeGet(Account acc, AccountItem item)
        {
            double v = acc.Get(item, Currency.UsDollar);
            if (double.IsNaN(v) || double.IsInfinity(v) || v == double.MaxValue) return 0;
            return v;
        }

        // "Balance" is the field most often missing for some brokers: fall back
        // from NetLiquidation to cash + unrealized PnL before reporting it empty.
        private double AccountValue(Account acc)
        {
            try
            {
                double v = SafeGet(acc, AccountItem.NetLiquidation);
                // A positive net liquidation value is used directly; otherwise cash plus
                // unrealized P&L, provided cash is positive. With neither, NaN is returned, and
                // Evaluate ignores NaN.
                if (v > 0) return v;
                double cash = SafeGet(acc, AccountItem.CashValue);
                return cash > 0 ? cash + SafeGet(acc, AccountItem.UnrealizedProfitLoss) : double.NaN;
            }
            catch { return double.NaN; }
        }

        /// <summary>
        /// Reads one account for display; any error is logged and the row keeps its defaults (Flat,
        /// quantity 0).
        /// </summary>
        private RowData BuildRow(Account acc, bool isMaster)
        {
            var row = new RowData { Account = acc.Name, IsMaster = isMaster };
            try
            {
                List<Position> live;
                // Positions are copied under the collection's own lock, the same way ReadPositions
                // does it.
                lock (acc.Positions)
                {
                    live = acc.Positions.Where(x => x.MarketPosition != MarketPosition.Flat && x.Quantity != 0).ToList();
                }
                if (live.Count > 0)
                {
                    // One line per open instrument, e.g. "ES Long"; the quantity column lines up
                    // with one number per line.
                    row.Position = string.Join("\n", live.Select(x => x.Instrument.MasterInstrument.Name + (x.MarketPosition == MarketPosition.Long ? " Long" : " Short")).ToArray());
                    row.Qty = string.Join("\n", live.Select(x => x.Quantity.ToString()).ToArray());
                }
                row.UPnL = SafeGet(acc, AccountItem.UnrealizedProfitLoss);
                row.Balance = AccountValue(acc);
            }
            catch (Exception ex) { LogMessage("Row build error for " + acc.Name + ": " + ex.Message, false); }
            return row;
        }

        /// <summary>
        /// Redraws the table every second and after each button action, on the UI thread. Account
        /// values are read outside sync, the rotation labels are built inside it, and the WPF
        /// controls are rebuilt last.
        /// </summary>
        private void UpdatePanel()
        {
            if (!panelActive || tableGrid == null) return;
            try
            {
                var rows = new List<RowData>();
                List<string> issues;
                Account master;
                // The array is read once so the loops below see one follower list, even if
                // InitializeAccounts swaps it meanwhile.
                FollowerState[] snapshot = followerArray;
                // Connection states are refreshed first so disconnection labels and blocking below
                // are current.
                RefreshConnectionStates();

                lock (sync)
                {
                    // Finished orders are dropped first so in-flight counts are current.
                    PrunePendingLocked();
                    master = masterAccount;
                    issues = new List<string>(recentIssues);
                }

                // The master row comes first, which is why follower rows start at offset 1 below.
                if (master != null)
                {
                    var mrow = BuildRow(master, true);
                    mrow.Turn = "master";
                    rows.Add(mrow);
                }

                foreach (var f in snapshot)
                    rows.Add(BuildRow(f.Acc, false));

                lock (sync)
                {
                    // Same rules and trading day as the rule timer, so the labels match what the
                    // next pick would do.
                    var rules = Rules(); DateTime day = RotCore.TradingDay(DateTime.Now, NewDayStartsAt); bool live = MasterInTradeLocked();
                    // Blocked flags are set before Preview so the NEXT label matches what
                    // StartTurn would choose.
                    MarkBlockedLocked();
                    var preview = rot.Preview(day, rules);
                    int offset = master != null ? 1 : 0;
                    // Follower i in the array is rot.Accounts[i] and rows[i + offset], because
                    // InitializeAccounts adds to both lists together.
                    for (int i = 0; i < snapshot.Length && i + offset < rows.Count; i++)
                    {
                        var f = snapshot[i]; var ra = f.R; var row = rows[i + offset];
                        row.Warn = !string.IsNullOrEmpty(f.Issue) || f.Disconnected;
                        // IN TRADE needs copying on, the master in a trade, and the account in the
                        // turn and not forced out.
                        row.Active = copyEnabled && live && ra.InTurn && !ra.ForcedOut;
                        // A count from an earlier trading day shows as 0, since RollDay has not
                        // yet reset it.
                        row.Trades = ra.Day == day ? ra.TradesToday.ToString() : "0";
                        if (!double.IsNaN(ra.Value) && !double.IsNaN(ra.Start)) row.Total = ra.Value - ra.Start;
                        // Today is only shown when the record belongs to the current trading day;
                        // otherwise it stays NaN and shows "-".
                        if (!double.IsNaN(ra.Value) && !double.IsNaN(ra.DayStart) && ra.Day == day) row.Today = ra.Value - ra.DayStart;
                        // Labels are chosen in order: disconnected, problem, IN TRADE, passed,
                        // stopped, daily stop reason, trade limit, NEXT (only while the master is
                        // flat), then waiting.
                        if (f.Disconnected) { row.Turn = "disconnected"; row.TurnBrush = RedBrush; }
                        else if (!string.IsNullOrEmpty(f.Issue)) { row.Turn = "problem: SYNC"; row.TurnBrush = RedBrush; }
                        else if (row.Active) { row.Turn = "IN TRADE"; row.TurnBrush = GreenBrush; }
                        else if (ra.State == AcctState.Passed) { row.Turn = "passed"; row.TurnBrush = GreenBrush; }
                        else if (ra.State == AcctState.Stopped) { row.Turn = "stopped (loss)"; row.TurnBrush = RedBrush; }
                        else if (ra.State == AcctState.DayDone) { row.Turn = ra.Reason; row.TurnBrush = TextDim; }
                        else if (!rot.Eligible(ra, rules)) { row.Turn = "trade limit"; row.TurnBrush = TextDim; }
                        else if (!live && preview.Contains(i)) { row.Turn = "NEXT"; row.TurnBrush = GoldBrush; }
                        else { row.Turn = "waiting"; row.TurnBrush = TextDim; }
                    }
                }
                double fs = Math.Max(8, PanelFontSize);
                // Under the Chart Trader the columns share the width equally; on the chart each
                // column fits its content.
                bool bottom = activeLocation == MdrPanelLocation.UnderChartTrader;
                // The whole table is cleared and rebuilt every tick rather than updated cell by
                // cell.
                tableGrid.Children.Clear(); tableGrid.ColumnDefinitions.Clear(); tableGrid.RowDefinitions.Clear();

                for (int c = 0; c < Headers.Length; c++)
                    tableGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = bottom ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
                tableGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                AddRowBackground(0, HeaderBg);
                for (int c = 0; c < Headers.Length; c++)
                    AddCell(Headers[c], 0, c, TextHeader, fs - 1, true, c);

                for (int ri = 0; ri < rows.Count; ri++)
                {
                    var r = rows[ri];
                    int row = ri + 1;
                    tableGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    // Rows alternate from the first data row; an IN TRADE row uses the green band
                    // instead.
                    AddRowBackground(row, r.Active ? ActiveBg : (ri % 2 == 0 ? RowBgA : RowBgB));
                    string name = (r.IsMaster ? "★ " : "") + (r.Warn ? "⚠ " : "") + r.Account;
                    AddCell(name, row, 0, r.Warn ? RedBrush : (r.IsMaster ? GoldBrush : TextMain), fs, r.IsMaster || r.Active, 0);
                    AddCell(r.Turn, row, 1, r.TurnBrush ?? TextDim, fs, r.Active, 1);
                    AddCell(r.Position, row, 2, r.Position.Contains("Long") ? GreenBrush : (r.Position.Contains("Short") ? RedBrush : TextDim), fs, false, 2);
                    AddCell(r.Qty, row, 3, TextMain, fs, false, 3);
                    AddCell(FormatPnL(r.UPnL), row, 4, PnLBrush(r.UPnL), fs, true, 4);
                    AddCell(double.IsNaN(r.Today) ? "-" : FormatPnL(r.Today), row, 5, double.IsNaN(r.Today) ? TextDim : PnLBrush(r.Today), fs, false, 5);
                    AddCell(double.IsNaN(r.Total) ? "-" : FormatPnL(r.Total), row, 6, double.IsNaN(r.Total) ? TextDim : PnLBrush(r.Total), fs, false, 6);
                    AddCell(r.Trades, row, 7, TextMain, fs, false, 7);
                    AddCell(double.IsNaN(r.Balance) ? "-" : FormatMoney(r.Balance), row, 8, TextMain, fs, false, 8);
                }
                // With no master and no followers a single hint row is shown.
                if (rows.Count == 0)
                {
                    tableGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    AddCell("Set Master / Followers in the indicator properties.", 1, 0, TextDim, fs, false, 0);
                }

                if (issueText != null)
                {
                    // The duplicate-instance warning comes first on every tick, since it is not
                    // one of the stored issues.
                    if (duplicateBlocked) issues.Insert(0, "Another Mirror Deck Rotator is already running for this master account. " +
                        "This one will not copy.");
                    issueText.Text = string.Join("\n", issues.ToArray());
                    issueText.Visibility = issues.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                }
                UpdateStatusText();
                RefreshButtonAppearance();
            }
            catch (Exception ex) { LogMessage("UpdatePanel error: " + ex.Message, false); }
        }

        // ---------------------------------------------------------------------
        // Cell layout: a background band per row + padded cells for air between columns.

        private Thickness CellMargin(int col)
        {
            // More padding either side of every cell = air between the columns.
            return new Thickness(8, 3, 8, 3);
        }

        /// <summary>
        /// The band is added before the row's cells; in a Grid, children added later are drawn on
        /// top, so the text sits over the band.
        /// </summary>
        private void AddRowBackground(int row, Brush bg)
        {
            var band = new Border { Background = bg, CornerRadius = new CornerRadius(3) };
            Grid.SetRow(band, row);
            Grid.SetColumn(band, 0);
            Grid.SetColumnSpan(band, Headers.Length);
            tableGrid.Children.Add(band);
        }

        /// <summary>
        /// alignCol 0 and 1 (account, turn) are left-aligned, 2 and 3 (position, quantity) centred,
        /// and 4 and up (money) right-aligned.
        /// </summary>
        private void AddCell(string text, int row, int col, Brush fg, double size, bool bold, int alignCol)
        {
            var cell = new TextBlock
            {
                Text = text, Foreground = fg, FontSize = size,
                FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                VerticalAlignment = VerticalAlignment.Center,
                // Names left, position and quantity centred, money right.
                HorizontalAlignment = alignCol <= 1 ? HorizontalAlignment.Left
                                   : (alignCol <= 3 ? HorizontalAlignment.Center : HorizontalAlignment.Right),
                TextAlignment = alignCol <= 1 ? TextAlignment.Left
                               : (alignCol <= 3 ? TextAlignment.Center : TextAlignment.Right),
                Margin = CellMargin(col),
            };
            Grid.SetRow(cell, row);
            Grid.SetColumn(cell, col);
            tableGrid.Children.Add(cell);
        }

        // ---------------------------------------------------------------------
        // Formatting helpers.

        private static Brush PnLBrush(double v) { return v > 0.005 ? GreenBrush : (v < -0.005 ? RedBrush : TextMain); }

        /// <summary>
        /// Sign before the dollar sign with current-culture grouping, e.g. -1234.5 gives
        /// "-$1,234.50" under an English culture.
        /// </summary>
        private static string FormatMoney(double v) { return (v < 0 ? "-$" : "$") + Math.Abs(v).ToString("N2"); }

        private static string FormatPnL(double v)
        {
            // Values under half a cent show as "$0.00" with no sign, the same band in which
            // PnLBrush uses the neutral colour.
            if (Math.Abs(v) < 0.005) return "$0.00";
            // Positive values get an explicit plus, e.g. 12.345 gives "+$12.35" with N2 rounding.
            return (v < 0 ? "-$" : "+$") + Math.Abs(v).ToString("N2");
        }

        /// <summary>
        /// Writes the status line (follower count, accounts per turn, mode and optional counters)
        /// and shows or hides the licence message.
        /// </summary>
        private void UpdateStatusText()
        {
            if (statusText == null) return;

            string mode = RotationMode == MdrRotationMode.EveryTrade ? "turns every trade" :
                          (RotationMode == MdrRotationMode.EveryDay ? "turns every day" : "stays until a limit");
            string text = followers.Count + " follower" + (followers.Count == 1 ? "" : "s") + "  ·  " + AccountsPerTurn + " per turn, " + mode;
            // lastCopyTime is set by SubmitAll, so the counters appear only once an order has been
            // sent.
            if (ShowStatistics && lastCopyTime != null)
                text += "  ·  Sent " + Interlocked.Read(ref sentOrders) + " / filled " + Interlocked.Read(ref followerFills)
                        + " / rejected " + Interlocked.Read(ref rejectedOrders);

            if (licText != null)
            {
                licText.Text = licMessage ?? "";
                licText.Visibility = string.IsNullOrEmpty(licMessage) ? Visibility.Collapsed : Visibility.Visible;
            }
            statusText.Text = text;
            statusText.ToolTip = text;
            // Gold without a licence, green while copying, dim otherwise.
            statusText.Foreground = !licensed ? GoldBrush : (copyEnabled ? GreenBrush : TextDim);
        }

        // Re-applies the button colours. Called every UI tick, and right after copyEnabled
        // changes, so the colour reflects the real state at once.
        private void RefreshButtonAppearance()
        {
            if (copyButton == null) return;

            // LOCKED only while copying is off; when an expired key reaches flat, the master fill
            // handler clears both flags together, so the button then shows LOCKED.
            if (!licensed && !copyEnabled)
            {
                copyButton.Content = "LOCKED";
                copyButton.Background = BtnOff;
                copyButton.ToolTip = "A licence is required to copy trades. Click GET TRIAL for a free 7-day trial key, or BUY.";
            }
            else
            {
                copyButton.Content = copyEnabled ? "COPYING" : "COPY OFF";
                copyButton.Background = copyEnabled ? BtnOn : BtnOff;
                copyButton.ToolTip = "Click to switch trade copying on or off";
            }

            // The BUY and TRIAL buttons stay visible only until a licence is valid.
            if (buyButton != null) buyButton.Visibility = BuyTrialVisibility();
            // Both licence buttons are collapsed as soon as the licence is valid.
            if (trialButton != null) trialButton.Visibility = BuyTrialVisibility();
        }

        /// <summary>
        /// Hidden in the compact header and once a licence is valid.
        /// </summary>
        private Visibility BuyTrialVisibility()
        {
            return (PanelHidden || licensed) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Toggles compact mode; the setting is kept in PanelHidden for the next time the panel is
        /// built.
        /// </summary>
        void OnHideButtonClick(object sender, RoutedEventArgs e)
        {
            PanelHidden = !PanelHidden;
            ApplyPanelMode();
        }

        // Switches between the full panel and the compact header.
        void ApplyPanelMode()
        {
            if (panelRoot == null) return;
            bool hidden = PanelHidden;
            Visibility vis = hidden ? Visibility.Collapsed : Visibility.Visible;
            if (titleText != null) titleText.Visibility = vis;
            if (statusText != null) statusText.Visibility = vis;
            if (syncButton != null) syncButton.Visibility = vis;
            if (flattenButton != null) flattenButton.Visibility = vis;
            if (bodyPanel != null) bodyPanel.Visibility = vis;
            if (resizeGrip != null) resizeGrip.Visibility = vis;
            if (nextButton != null) nextButton.Visibility = vis;
            if (buyButton != null) buyButton.Visibility = BuyTrialVisibility();
            if (trialButton != null) trialButton.Visibility = BuyTrialVisibility();
            if (resetButton != null) resetButton.Visibility = vis;
            if (headerGrid != null)
            {
                // The status column goes from star to Auto so the compact header shrinks around
                // the remaining buttons.
                headerGrid.ColumnDefinitions[1].Width = hidden ? GridLength.Auto : new GridLength(1, GridUnitType.Star);
                headerGrid.Margin = hidden ? new Thickness(0) : new Thickness(0, 0, 0, 6);
            }
            if (hideButton != null)
            {
                hideButton.Content = hidden ? "▼" : "▲";
                hideButton.ToolTip = hidden ? "Show the panel" : "Hide the panel (only the copy button stays, and copying keeps working)";
            }
            panelRoot.Padding = hidden ? new Thickness(4) : new Thickness(8);
        }

        /// <summary>
        /// Resets the counters with Interlocked because other threads increment them; the id list
        /// and issues are cleared under sync.
        /// </summary>
        private void ClearStatistics()
        {
            Interlocked.Exchange(ref sentOrders, 0);
            Interlocked.Exchange(ref followerFills, 0);
            Interlocked.Exchange(ref rejectedOrders, 0);
            lastCopyTime = null;
            lock (sync) { processedIds.Clear(); recentIssues.Clear(); }
        }

        // ---------------------------------------------------------------------
        // Account connections.

        private void InitializeAccounts()
        {
            string[] names = {
                Account1, Account2, Account3, Account4, Account5, Account6, Account7, Account8, Account9, Account10,
                Account11, Account12, Account13, Account14, Account15, Account16, Account17, Account18, Account19, Account20
            };

            // The platform's account list is locked while names are looked up.
            lock (Account.All)
            {
                lock (sync)
                {
                    // Followers, their array copy and the rotation records are emptied together so
                    // their indexes stay in line.
                    followers.Clear();
                    rot.Accounts.Clear();
                    followerArray = new FollowerState[0];
                    masterAccount = null;
                }

                Account master = null;
                if (!string.IsNullOrEmpty(MasterAccountName))
                {
                    master = Account.All.FirstOrDefault(a => a.Name == MasterAccountName);
                    if (master == null) LogMessage("WARNING: Master account '" + MasterAccountName + "' not found!", true);
                }

                if (master != null)
                {
                    // Registration is checked and made in one step under the static lock, so two
                    // instances starting together cannot both claim the master.
                    lock (guardLock)
                    {
                        string owner;
                        // Another live instance owns this master: this one is marked duplicate and
                        // never copies.
                        if (activeMasters.TryGetValue(master.Name, out owner) && owner != instanceId)
                        { duplicateBlocked = true; }
                        else { activeMasters[master.Name] = instanceId; registeredMaster = master.Name; }
                    }

                    if (duplicateBlocked)
                    {
                        // A blocked instance still keeps the master for display, but hooks no
                        // events and adds no followers.
                        lock (sync) { masterAccount = master; }
                        LogMessage("Another Mirror Deck Rotator is already running for master '" + master.Name + "'. " +
                                   "This instance will NOT copy (that would double every order).", true);
                    }
                    else
                    {
                        lock (sync) { masterAccount = master; }
                        master.ExecutionUpdate += OnMasterExecution;
                        LogMessage("Master account connected: " + master.Name, false);

                        for (int i = 0; i < names.Length; i++)
                        {
                            string accName = names[i];
                            if (string.IsNullOrEmpty(accName)) continue;
                            var acc = Account.All.FirstOrDefault(a => a.Name == accName);
                            if (acc == null) { LogMessage("WARNING: Follower " + (i + 1) + " account '" + accName + "' not found.", true); continue; }

                            bool exists;
                            // The master and any account already added are skipped, so no account
                            // is copied to twice or copied onto itself.
                            lock (sync) { exists = ReferenceEquals(acc, masterAccount) || followers.Any(x => ReferenceEquals(x.Acc, acc)); }
                            if (exists) continue;

                            var follower = new FollowerState { Acc = acc };
                            // The list, its array copy and the rotation record are extended
                            // together, keeping the same index in all three.
                            lock (sync) { followers.Add(follower); followerArray = followers.ToArray(); rot.Accounts.Add(follower.R); }
                            acc.ExecutionUpdate += OnFollowerExecution;
                            acc.OrderUpdate += OnFollowerOrderUpdate;
                            LogMessage("Follower " + (i + 1) + " connected: " + acc.Name, false);
                        }
                    }
                }
            }

            LogMessage("Initialization complete. Master: " + (masterAccount != null ? "Yes" : "No") + ", Followers: " + followers.Count, false);
        }

        private void CleanupResources()
        {
            var master = masterAccount;
            var snapshot = followerArray;
            // The master event was only hooked when the instance was not a duplicate.
            if (master != null && !duplicateBlocked) master.ExecutionUpdate -= OnMasterExecution;
            foreach (var f in snapshot)
            {
                f.Acc.ExecutionUpdate -= OnFollowerExecution;
                f.Acc.OrderUpdate -= OnFollowerOrderUpdate;
            }
            lock (guardLock)
            {
                string owner;
                // The registration is removed only while it still names this instance, so a later
                // owner is not dropped.
                if (registeredMaster != null && activeMasters.TryGetValue(registeredMaster, out owner) && owner == instanceId)
                    activeMasters.Remove(registeredMaster);
                registeredMaster = null;
            }
            lock (sync) { followers.Clear(); followerArray = new FollowerState[0]; masterPos.Clear(); ignoredSign.Clear(); }
        }

        // ---------------------------------------------------------------------
        // Copy logic.

        private static int Sign(int v) { return v > 0 ? 1 : (v < 0 ? -1 : 0); }
        /// <summary>
        /// Buy and BuyToCover count up, Sell and SellShort down: a Sell of 3 gives -3.
        /// </summary>
        private static int SignedQty(OrderAction a, int qty) { return (a == OrderAction.Buy || a == OrderAction.BuyToCover) ? qty : -qty; }

        private bool ShouldProcessInstrument(Instrument orderInstrument)
        {
            // With CopyAllInstruments off, a fill is copied only when its full name equals the
            // chart instrument's, so other contract months are left out.
            return CopyAllInstruments || (Instrument != null && orderInstrument != null && orderInstrument.FullName == Instrument.FullName);
        }

        // An account whose connection is not Connected counts as disconnected.
        private bool IsDisconnected(Account acc)
        {
            // A missing connection counts as connected, and an exception while reading counts as
            // connected too.
            try { return acc != null && acc.Connection != null && acc.Connection.Status != ConnectionStatus.Connected; }
            catch { return false; }
        }

        private void RefreshConnectionStates()
        {
            foreach (var f in followerArray) f.Disconnected = IsDisconnected(f.Acc);
        }

        /// <summary>
        /// An instrument never seen counts as flat.
        /// </summary>
        private int GetMaster(string key)
        {
            int v; masterPos.TryGetValue(key, out v);
            return v;
        }

        // Positions the copier must never move an account towards: one that existed
        // when copying switched on, and a new trade opened after the licence expired.
        // They stay ignored until the master goes flat or changes side.
        private int EffectiveMaster(string key)
        {
            // An ignored instrument counts as flat, so followers get a target of 0 there: with
            // master +2 and ignoredSign +1, the followers' target is 0.
            return ignoredSign.ContainsKey(key) ? 0 : GetMaster(key);
        }

        /// <summary>
        /// Turns a master position into a follower position: master -3 without the multiplier gives
        /// -3; master 1 with 0.3 and MinOneContract gives 1; master 15 with the cap at 10 gives 10.
        /// </summary>
        private int TargetFor(int masterEff)
        {
            if (masterEff == 0) return 0;
            // The multiplier is applied to the size only and rounded away from zero, e.g. 2.5
            // gives 3; the sign is added back at the end.
            int q = (int)Math.Round(UseQuantityMultiplier ? Math.Abs(masterEff) * QuantityMultiplier : Math.Abs(masterEff), MidpointRounding.AwayFromZero);
            if (q == 0 && MinOneContract) q = 1;
            q = Math.Min(q, MaxQuantityPerAccount);
            return masterEff > 0 ? q : -q;
        }

        private int TargetForFollower(FollowerState f, string key)
        {
            // Followers outside the turn, or forced out, are taken to flat.
            return (f.R.InTurn && !f.R.ForcedOut) ? TargetFor(EffectiveMaster(key)) : 0;
        }

        private bool MasterInTradeLocked()
        {
            // True when any instrument has a non-ignored master position; the flat-to-not-flat
            // change of this value starts a turn.
            return masterPos.Keys.Any(k => EffectiveMaster(k) != 0);
        }

        private RotRules Rules()
        {
            return new RotRules
            {
                Mode = RotationMode, PerTurn = Math.Max(1, AccountsPerTurn),
                ProfitTarget = ProfitTargetPerAccount, MaxLoss = MaxLossPerAccount,
                DailyProfit = DailyProfitStop, DailyLoss = DailyLossStop,
                MaxTradesPerDay = MaxTradesPerAccountPerDay, FlattenOnLimit = FlattenOnLimit
            };
        }

        // Called with `sync` held. An account that cannot take an order today must
        // not be picked, or the turn would be handed to someone who can never run it.
        private void MarkBlockedLocked()
        {
            // A disconnected account, or one with a problem other than "disconnected", is left out
            // of picks. The "disconnected" label alone does not block, since BuildOrdersLocked
            // clears it once the account is back in line.
            foreach (var f in followers)
                f.R.Blocked = f.Disconnected || (!string.IsNullOrEmpty(f.Issue) && f.Issue != "disconnected");
        }

        /// <summary>
        /// Starts a turn at the current trading day and marks the rotation for saving. Called with
        /// sync held.
        /// </summary>
        private void StartTurnLocked()
        {
            MarkBlockedLocked();
            var chosen = rot.StartTurn(RotCore.TradingDay(DateTime.Now, NewDayStartsAt), Rules());
            stateDirty = true;
            // No account could be picked: every InTurn is now false, so every follower's target is
            // 0 and nothing is copied.
            if (chosen.Count == 0)
            {
                AddIssueLocked("No account is available for this trade (passed, stopped, done for today, " +
                               "disconnected or with a problem): nothing copied.");
                return;
            }
            LogMessage("This trade goes to: " + string.Join(", ", chosen.Select(k => followers[k].Acc.Name).ToArray()), true);
        }

        // Runs every second: checks every account against its limits, even when the
        // master is flat.
        private void OnRuleTimer(object o)
        {
            // A tick that starts while the last one is still running returns at once.
            if (Interlocked.Exchange(ref ruleBusy, 1) == 1) return;
            try
            {
                var snapshot = followerArray;
                RefreshConnectionStates();
                var values = new double[snapshot.Length];
                // Account values are read outside the lock; a disconnected account gets NaN, which
                // Evaluate ignores.
                for (int i = 0; i < snapshot.Length; i++)
                    values[i] = snapshot[i].Disconnected ? double.NaN : AccountValue(snapshot[i].Acc);
                var submit = new List<PendingSubmit>();

                lock (sync)
                {
                    PrunePendingLocked();
                    var rules = Rules(); DateTime day = RotCore.TradingDay(DateTime.Now, NewDayStartsAt);
                    bool closeouts = false;
                    for (int i = 0; i < snapshot.Length; i++)
                    {
                        var ra = snapshot[i].R;
                        // A first value or a new trading day is worth saving.
                        bool needsDay = double.IsNaN(ra.Start) || double.IsNaN(ra.DayStart) || ra.Day != day;
                        // True only for the tick in which the account crosses a limit, so it is
                        // logged once.
                        if (rot.Evaluate(ra, values[i], day, rules))
                        {
                            closeouts = true;
                            LogMessage(snapshot[i].Acc.Name + " leaves the rotation: " + ra.Reason + (ra.ForcedOut ? " (closing its position)" : ""), true);
                        }
                        // The first value and the first value of a new day become bases, and are
                        // saved so a restart keeps the same bases.
                        if (needsDay && !double.IsNaN(values[i])) stateDirty = true;
                    }
                    if (closeouts)
                    {
                        stateDirty = true;
                        // Only accounts just marked ForcedOut get orders, and their target is 0,
                        // so this closes them at market. With copying off or FlattenOnLimit off
                        // nothing is sent.
                        if (copyEnabled && FlattenOnLimit)
                            foreach (string key in instruments.Keys.ToList())
                                submit.AddRange(BuildOrdersLocked(key, true));
                    }
                }
                // Orders go out after the lock is released because submission can call back into
                // the order handler, which takes sync.
                SubmitAll(submit);
                // Saves after any change of state, day or base seen in this tick.
                if (stateDirty) SaveState();
            }
            catch (Exception ex) { AddIssue("Rule check failed: " + ex.Message); }
            finally { Interlocked.Exchange(ref ruleBusy, 0); }
        }

        // ---------------------------------------------------------------------
        // Persistence: the rotation survives a NinjaTrader restart.

        string StateFile
        {
            get
            {
                // The master name becomes a file name by replacing every character other than
                // letters, digits, '-' and '_': "Sim 101" gives state_Sim_101.txt, and no master
                // gives state_none.txt.
                string safe = new string((MasterAccountName ?? "none").Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').ToArray());
                return Path.Combine(Globals.UserDataDir, "MirrorDeckRotator", "state_" + safe + ".txt");
            }
        }

        /// <summary>
        /// "R" round-trip format with the invariant culture, so the value reads back exactly on any
        /// regional setting; NaN is written as "NaN" and ParseNum reads it back as NaN.
        /// </summary>
        static string Num(double v) { return v.ToString("R", CultureInfo.InvariantCulture); }
        static double ParseNum(string t)
        {
            double v;
            return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : double.NaN;
        }

        void SaveState()
        {
            // One writer at a time: the 1-second timer and a button click could
            // otherwise share the fixed ".tmp" file and fail. LoadState takes the
            // same lock while it reads.
            lock (stateFileLock)
            {
                try
                {
                    // A duplicate instance shares the owner's file name, so it never writes.
                    if (masterAccount == null || duplicateBlocked) return;
                    var txt = new StringBuilder();
                    lock (sync)
                    {
                        // With no followers there is nothing to restore, so an existing file is
                        // left as it is.
                        if (followers.Count == 0) return; // not meaningful yet
                        // Cleared under sync before the text is built, so any change after this
                        // point sets it again and is saved next time.
                        stateDirty = false;
                        // One P line with the pointer and the turn day in ticks, then one A line
                        // per follower: name, state, reason, start, day start, day ticks, trades
                        // today, and 1 or 0 for in turn. Value, ForcedOut and Blocked are not
                        // saved; the timer rebuilds them.
                        txt.AppendLine("P|" + rot.Pointer + "|" + rot.TurnDay.Ticks);
                        foreach (var f in followers)
                        {
                            var ra = f.R;
                            txt.AppendLine("A|" + f.Acc.Name + "|" + ra.State + "|" + ra.Reason + "|" + Num(ra.Start) + "|"
                                           + Num(ra.DayStart) + "|" + ra.Day.Ticks + "|" + ra.TradesToday + "|"
                                           + (ra.InTurn ? 1 : 0));
                        }
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(StateFile));
                    // Atomic save: write in full to a temp file, then swap it in. A
                    // crash can only ever leave the old file or the new one, never a
                    // half-written one.
                    string dest = StateFile, tmp = dest + ".tmp";
                    // The full text goes to the .tmp file first, so the state file itself is never
                    // partly written.
                    File.WriteAllText(tmp, txt.ToString());
                    for (int attempt = 1; ; attempt++)
                    {
                        try
                        {
                            // File.Replace needs an existing target, so the first save moves the
                            // file into place instead.
                            if (File.Exists(dest)) File.Replace(tmp, dest, null);
                            else File.Move(tmp, dest);
                            break;
                        }
                        catch (IOException)
                        {
                            // The file can be briefly held by another process:
                            // give it a few milliseconds rather than lose a save.
                            if (attempt >= 20) throw;
                            // At most 20 attempts 5 ms apart, about 100 ms, before the error
                            // reaches the outer catch.
                            Thread.Sleep(5);
                        }
                    }
                }
                catch (Exception ex) { stateDirty = true; AddIssue("Could not save the rotation state: " + ex.Message); }
            }
        }

        /// <summary>
        /// Restores the pointer, turn day and each follower's record by account name; called once
        /// at DataLoaded after the followers are connected.
        /// </summary>
        void LoadState()
        {
            try
            {
                if (masterAccount == null || !File.Exists(StateFile)) return;
                string[] lines;
                // The read happens under the same lock as SaveState's write and swap.
                lock (stateFileLock) { lines = File.ReadAllLines(StateFile); }
                lock (sync)
                {
                    foreach (var line in lines)
                    {
                        var p = line.Split('|');
                        if (p[0] == "P" && p.Length >= 3)
                        {
                            // The saved pointer is wrapped into the current follower count: 7
                            // saved with 5 followers gives 2.
                            rot.Pointer = followers.Count > 0 ? Math.Abs(int.Parse(p[1])) % followers.Count : 0;
                            // A negative or out-of-range tick value throws and goes to the catch below.
                            rot.TurnDay = new DateTime(long.Parse(p[2]));
                        }
                        else if (p[0] == "A" && p.Length >= 9)
                        {
                            // A saved name that is no longer a follower is skipped; a follower
                            // with no line keeps its fresh state.
                            var f = followers.FirstOrDefault(x => x.Acc.Name == p[1]);
                            if (f == null) continue;
                            var ra = f.R;
                            // An unknown state name throws, which ends the load with an issue
                            // message; lines applied before it stay applied.
                            ra.State = (AcctState)Enum.Parse(typeof(AcctState), p[2]);
                            ra.Reason = p[3]; ra.Start = ParseNum(p[4]); ra.DayStart = ParseNum(p[5]);
                            ra.Day = new DateTime(long.Parse(p[6]));
                            // InTurn is restored, so in UntilLimit and same-day EveryDay modes the
                            // same accounts stay in play after a restart.
                            ra.TradesToday = int.Parse(p[7]); ra.InTurn = p[8] == "1";
                        }
                    }
                }
                LogMessage("Rotation state restored from " + StateFile, true);
            }
            catch (Exception ex)
            {
                // A broken file must never abort the start-up (that would also lose the
                // instance-guard registration done before this call).
                AddIssue("Could not read the saved rotation state: " + ex.Message + ". Check the accounts, then press RESET.");
            }
        }

        /// <summary>
        /// Newest first with the time, trimmed to three lines, and always printed to the output.
        /// Callers hold sync.
        /// </summary>
        private void AddIssueLocked(string msg)
        {
            recentIssues.Insert(0, DateTime.Now.ToString("HH:mm:ss") + " " + msg);
            while (recentIssues.Count > 3) recentIssues.RemoveAt(recentIssues.Count - 1);
            LogMessage(msg, true);
        }

        /// <summary>
        /// Takes the lock itself, for callers that do not hold it.
        /// </summary>
        private void AddIssue(string msg) { lock (sync) AddIssueLocked(msg); }

        // Called with `sync` held. Forgets orders that are fully filled, and orders
        // that ended more than 10 seconds ago without matching fills.
        private void PrunePendingLocked()
        {
            // UTC, matching TerminalAt set in OnFollowerOrderUpdate.
            DateTime now = DateTime.UtcNow;
            foreach (var f in followers)
            {
                var toDrop = f.Pending.Values.Where(o =>
                    o.FilledSigned == o.SignedQty || (o.Terminal && (now - o.TerminalAt).TotalSeconds > 10)).ToList();
                foreach (var o in toDrop) f.Pending.Remove(o.Name);
            }
        }

        // ---------------------------------------------------------------------
        // Reading positions from the accounts (kept OUTSIDE `sync`: see comment below).

        private SeedSnapshot TakeSeed()
        {
            // Reads every account without taking sync; the lists are read from their current
            // references.
            var s = new SeedSnapshot();
            Account master = masterAccount;
            if (master != null) s.Master = ReadPositions(master, s.Instruments);
            // Uses the lock-free array, so the read does not wait on sync.
            foreach (var f in followerArray) s.Followers[f] = ReadPositions(f.Acc, s.Instruments);
            return s;
        }

        // Called with `sync` held.
        private void ApplySeedLocked(SeedSnapshot s)
        {
            // Replaces the master position and clears the ignored list; callers rebuild
            // ignoredSign after this.
            masterPos.Clear();
            ignoredSign.Clear();
            foreach (var kv in s.Master) masterPos[kv.Key] = kv.Value;
            // Instruments are merged in, not replaced, so names seen earlier stay usable for
            // orders.
            foreach (var kv in s.Instruments) instruments[kv.Key] = kv.Value;
            foreach (var f in followers)
            {
                // Pending orders and problem flags are cleared: after a seed, what the accounts
                // hold is the new truth.
                f.Filled.Clear(); f.Pending.Clear(); f.Issue = null;
                Dictionary<string, int> mine;
                if (s.Followers.TryGetValue(f, out mine))
                    foreach (var kv in mine) f.Filled[kv.Key] = kv.Value;
            }
        }

        // Runs OUTSIDE `sync`: the NinjaScript API can throw on a disposed account
        // (license revoked, account closed...), and reading positions must not
        // hold up every other thread waiting on the lock.
        private Dictionary<string, int> ReadPositions(Account acc, Dictionary<string, Instrument> found)
        {
            var r = new Dictionary<string, int>();
            List<Position> snapshot;
            // Copied under the collection's lock; flat or zero-quantity entries are left out.
            lock (acc.Positions) { snapshot = acc.Positions.Where(p => p.MarketPosition != MarketPosition.Flat && p.Quantity != 0).ToList(); }
            foreach (var p in snapshot)
            {
                string key = p.Instrument.FullName;
                found[key] = p.Instrument;
                // Long gives +Quantity and short gives -Quantity, the same signs SignedQty uses.
                r[key] = (p.MarketPosition == MarketPosition.Long ? 1 : -1) * p.Quantity;
            }
            return r;
        }

        // ---------------------------------------------------------------------
        // Master fills.

        private void OnMasterExecution(object sender, ExecutionEventArgs e)
        {
            try
            {
                if (e == null || e.Execution == null) return;
                Execution execution = e.Execution;
                // Only executions on the registered master are handled.
                if (masterAccount == null || execution.Account != masterAccount) return;
                if (!ShouldProcessInstrument(execution.Instrument)) return;
                // Connection states are refreshed outside the lock so BuildOrdersLocked sees
                // current disconnections.
                RefreshConnectionStates();

                List<PendingSubmit> submit = null;
                lock (sync)
                {
                    // The id is checked under the lock so two deliveries of one execution cannot
                    // both pass.
                    if (!processedIds.Add(execution.ExecutionId)) return;
                    // Without the order the side is unknown, so the fill is not guessed at.
                    if (execution.Order == null)
                    {
                        AddIssueLocked("A master fill had no order information. Press SYNC to re-read all positions.");
                        return;
                    }

                    string key = execution.Instrument.FullName;
                    instruments[key] = execution.Instrument;
                    // The master's fill size, signed by side: a SellShort of 2 gives -2.
                    int qty = SignedQty(execution.Order.OrderAction, execution.Quantity);
                    // Read before the position changes, to tell a move out of flat from any other
                    // fill.
                    bool wasLive = MasterInTradeLocked();
                    int masterNow = GetMaster(key) + qty;
                    // The master position is tracked even while copying is off, so it stays
                    // correct until the next seed.
                    masterPos[key] = masterNow;

                    // With copying off, nothing further happens for this fill.
                    if (!copyEnabled) return;

                    int since;
                    // For an ignored instrument: with ignoredSign +1 and the master long 2, a sell
                    // of 1 leaves +1 on the same side and stays ignored; a sell of 3 leaves -1, so
                    // the ignore ends and this fill is treated as a new trade.
                    if (ignoredSign.TryGetValue(key, out since))
                    {
                        if (masterNow == 0 || Sign(masterNow) != since)
                        {
                            ignoredSign.Remove(key);
                            LogMessage("Master left its earlier " + key + " position: copying resumes for new trades.", false);
                        }
                        else
                        {
                            LogMessage("Master " + key + " still in its earlier position: not copied (WaitForMasterFlat).", false);
                            return;
                        }
                    }

                    LogMessage("Master fill: " + key + " " + execution.Order.OrderAction + " " + execution.Quantity + " @ " + execution.Price
                        + " -> master position " + masterNow, false);

                    // A fill that opens a trade from flat is what turns the rotation
                    // (an existing position can also be added to or closed).
                    bool expired = licExpiry.HasValue && DateTime.UtcNow.Date > licExpiry.Value;
                    // A new trade is a fill that changes the side: 0 to +1, or -1 to +2. Adding to
                    // or cutting an existing position does not count, so it is still copied after
                    // expiry.
                    if (expired && masterNow != 0 && Sign(masterNow) != Sign(masterNow - qty))
                    {
                        // A new trade after the expiry is not copied.
                        ignoredSign[key] = Sign(masterNow);
                        AddIssueLocked("Trial / licence expired: the new " + key + " trade is not copied. Use BUY to get a licence.");
                    }
                    // A turn starts only when this fill takes the master from no copied position
                    // to one; an expired trade marked ignored above does not start a turn.
                    if (!wasLive && MasterInTradeLocked()) StartTurnLocked();
                    // Orders are built for this instrument only, since only its master position
                    // changed.
                    submit = BuildOrdersLocked(key, false);
                    // An expired licence stops copying once no copied trade is open.
                    if (expired && !MasterInTradeLocked())
                    { copyEnabled = false; licensed = false;
                      // After expiry, copying stops as soon as no copied trade is open; the
                      // licence flag is cleared so the button shows LOCKED.
                      licMessage = "Trial / licence expired: copying stopped (no copied trade is open). Use BUY to get a licence."; AddIssueLocked(licMessage); }
                }
                // Sent outside the lock, as in every other path.
                SubmitAll(submit);
            }
            catch (Exception ex) { AddIssue("Error handling a master fill: " + ex.Message + ". Press SYNC."); }
        }

        // Called with `sync` held: builds the orders that bring followers to target.
        private List<PendingSubmit> BuildOrdersLocked(string key, bool onlyForcedOut)
        {
            var list = new List<PendingSubmit>();
            Instrument inst;
            // Without an Instrument object no order can be created, so nothing is built for this
            // name.
            if (!instruments.TryGetValue(key, out inst)) return list;

            foreach (var f in followers)
            {
                // The rule timer passes true to close only forced-out accounts.
                if (onlyForcedOut && !f.R.ForcedOut) continue;
                int target = TargetForFollower(f, key);
                // Includes in-flight orders, so a second master fill right after the first does
                // not resend the same difference.
                int current = f.Have(key);
                if (target == current) continue;
                // Nothing is sent to a disconnected account; it is marked and reported, and the
                // order is not retried automatically.
                if (f.Disconnected) { f.Issue = "disconnected"; AddIssueLocked(f.Acc.Name + " is disconnected: no order sent. Reconnect it, then press SYNC."); continue; }
                // A "disconnected" flag lingers after the account is back and already
                // in line; clear it before refusing the next order, or that account is
                // stuck until someone presses SYNC. Any other problem still stops here.
                if (f.Issue == "disconnected" && InLineElsewhereLocked(f, key)) f.Issue = null;
                if (!string.IsNullOrEmpty(f.Issue)) continue;

                // How far the follower must move, e.g. target +3 and holding -2 gives +5.
                int qty = target - current;
                if (qty == 0) continue;

                if (qty > 0)
                {
                    // A buy first covers any short and then opens long: holding -2 with +5 to go
                    // gives BuyToCover 2 and Buy 3.
                    int close = current < 0 ? Math.Min(qty, -current) : 0;
                    int open = qty - close;
                    if (close > 0) Queue(list, f, inst, OrderAction.BuyToCover, close);
                    if (open > 0) Queue(list, f, inst, OrderAction.Buy, open);
                }
                else
                {
                    int q = -qty;
                    // A sell first closes any long and then opens short: holding +1 with -3 to go
                    // gives Sell 1 and SellShort 2.
                    int close = current > 0 ? Math.Min(q, current) : 0;
                    int open = q - close;
                    if (close > 0) Queue(list, f, inst, OrderAction.Sell, close);
                    if (open > 0) Queue(list, f, inst, OrderAction.SellShort, open);
                }
            }
            return list;
        }

        // The follower already holds its target position on every other instrument.
        private bool InLineElsewhereLocked(FollowerState f, string key)
        {
            // True when every other known instrument is already at target for this follower; with
            // no other instruments it is true.
            return instruments.Keys.All(k => k == key || TargetForFollower(f, k) == f.Have(k));
        }

        // Called with `sync` held.
        private void Queue(List<PendingSubmit> list, FollowerState f, Instrument inst, OrderAction action, int qty)
        {
            // The "MDR_" prefix is how OnFollowerOrderUpdate recognises copier orders; the counter
            // and tick time keep names unique.
            string name = "MDR_" + Interlocked.Increment(ref orderSeq) + "_" + DateTime.UtcNow.Ticks;
            // The order is recorded as pending before it is sent, so Have counts it at once.
            f.Pending[name] = new PendingOrder
            {
                Name = name, Instrument = inst.FullName, SignedQty = SignedQty(action, qty)
            };
            list.Add(new PendingSubmit { Follower = f, Instrument = inst, Action = action, Qty = qty, Name = name });
            LogMessage("Order for " + f.Acc.Name + ": " + inst.FullName + " " + action + " " + qty, false);
        }

        // No `sync` here: CreateOrder/Submit can call back into OnFollowerOrderUpdate
        // on this same thread (reject/cancel), which takes `sync` itself.
        private void SubmitAll(List<PendingSubmit> list)
        {
            if (list == null || list.Count == 0) return;
            foreach (var it in list)
            {
                try
                {
                    // A market, day, automated order under the generated name, which follower
                    // fills and updates are matched by.
                    var order = it.Follower.Acc.CreateOrder(it.Instrument, it.Action, OrderType.Market, OrderEntry.Automated,
                        TimeInForce.Day, it.Qty, 0, 0, string.Empty, it.Name, Globals.MaxDate, null);
                    it.Follower.Acc.Submit(new[] { order });
                    Interlocked.Increment(ref sentOrders);
                    // Marks that an order has been sent, which makes UpdateStatusText show the
                    // counters.
                    lastCopyTime = DateTime.Now;
                }
                catch (Exception ex)
                {
                    // On a failed submit, the pending entry is removed so Have stops counting it,
                    // and the follower is flagged for SYNC.
                    lock (sync)
                    {
                        it.Follower.Pending.Remove(it.Name);
                        it.Follower.Issue = "submit failed";
                        Interlocked.Increment(ref rejectedOrders);
                        AddIssueLocked(it.Follower.Acc.Name + ": order not sent: " + ex.Message + ". Check it, then press SYNC.");
                    }
                }
            }
        }

        // Called with `sync` held: which tracked account sent this callback.
        private FollowerState FindFollowerLocked(object sender)
        {
            // The sender is the account raising the event; a sender that is not one of the
            // followers gives null.
            Account a = sender as Account;
            return followers.FirstOrDefault(f => ReferenceEquals(f.Acc, a));
        }

        // ---------------------------------------------------------------------
        // Follower fills / order updates.

        private void OnFollowerExecution(object sender, ExecutionEventArgs e)
        {
            try
            {
                // Without the order the side is unknown, so the fill is skipped.
                if (e == null || e.Execution == null || e.Execution.Order == null) return;
                Execution execution = e.Execution;

                lock (sync)
                {
                    FollowerState f = FindFollowerLocked(sender);
                    // The sender and the execution's account must both be this follower.
                    if (f == null || execution.Account != f.Acc) return; // not one of ours
                    // A repeated execution event for this follower is ignored.
                    if (!f.SeenExecutions.Add(execution.ExecutionId)) return;

                    string key = execution.Instrument.FullName;
                    instruments[key] = execution.Instrument;
                    int qty = SignedQty(execution.Order.OrderAction, execution.Quantity);

                    int cur; f.Filled.TryGetValue(key, out cur);
                    // Every fill moves the tracked holding, including trades not sent by the
                    // copier, so Have follows the real position.
                    f.Filled[key] = cur + qty;

                    PendingOrder po;
                    // A fill belonging to a copier order also moves that order's filled amount,
                    // which lets Prune drop it once complete.
                    if (execution.Order.Name != null && f.Pending.TryGetValue(execution.Order.Name, out po))
                    {
                        po.FilledSigned += qty;
                        Interlocked.Increment(ref followerFills);
                    }
                }
            }
            catch (Exception ex) { AddIssue("Error handling a follower fill: " + ex.Message + ". Press SYNC."); }
        }

        private void OnFollowerOrderUpdate(object sender, OrderEventArgs e)
        {
            try
            {
                // Only orders named by Queue are followed; other orders on the account are
                // ignored.
                if (e == null || e.Order == null || e.Order.Name == null || !e.Order.Name.StartsWith("MDR_")) return;

                lock (sync)
                {
                    FollowerState f = FindFollowerLocked(sender);
                    if (f == null) return;
                    PendingOrder po;
                    if (!f.Pending.TryGetValue(e.Order.Name, out po)) return;

                    // A rejected or cancelled order is dropped from Pending, so Have no longer
                    // counts its unfilled part; any part already filled is in Filled.
                    if (e.OrderState == OrderState.Rejected || e.OrderState == OrderState.Cancelled)
                    {
                        f.Pending.Remove(e.Order.Name);
                        Interlocked.Increment(ref rejectedOrders);
                        // The state in lower case, e.g. "rejected", which blocks the account from
                        // later picks until SYNC.
                        f.Issue = e.OrderState.ToString().ToLower();
                        AddIssueLocked(f.Acc.Name + ": order " + e.OrderState + " (" + e.Order.OrderAction + " " + e.Order.Quantity
                                       + " " + e.Order.Instrument.FullName + ")" + (string.IsNullOrEmpty(e.Comment) ? "" : " - " + e.Comment)
                                       + ". Follower may be out of sync: check it, then press SYNC.");
                    }
                    else if (e.OrderState == OrderState.Filled)
                    {
                        // Marked finished; Prune drops it when its fills match or 10 seconds after
                        // this.
                        po.Terminal = true; po.TerminalAt = DateTime.UtcNow;
                    }
                }
            }
            catch (Exception ex) { AddIssue("Error handling a follower order update: " + ex.Message + ". Press SYNC."); }
        }

        // ---------------------------------------------------------------------
        // Buttons.

        private bool ConfirmRisk()
        {
            // Once accepted, the dialog is not shown again for any instance this session.
            if (riskAcceptedThisSession) return true;
            var ok = System.Windows.MessageBox.Show(
                "Mirror Deck Rotator sends REAL orders to your follower accounts.\n\n" +
                "You use it at your own decision and risk. It comes with no warranty and no " +
                "financial advice; the author is not responsible for any loss. Followers get " +
                "market orders and can fill at different prices, and a missed or rejected order " +
                "can leave a follower out of step with the master.\n\n" +
                "Some prop firms require copied accounts to mirror every trade, or ban trade " +
                "copiers: check yours. Test on Sim accounts first.\n\n" +
                "Start copying?",
                "Mirror Deck Rotator - use at your own risk",
                System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning);
            if (ok != System.Windows.MessageBoxResult.Yes) return false;
            riskAcceptedThisSession = true;
            return true;
        }

        private void OnCopyButtonClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Switching off sends nothing; followers keep what they hold.
                if (copyEnabled)
                {
                    copyEnabled = false;
                    RefreshButtonAppearance();
                    UpdateStatusText();
                    LogMessage("Trade copying DISABLED. Followers keep whatever positions they hold.", true);
                    return;
                }

                // The licence is enforced on Start only, so the panel keeps working
                // for everyone who holds the indicator.
                EvaluateLicense();
                RefreshButtonAppearance();
                if (!licensed)
                {
                    System.Windows.MessageBox.Show(
                        "Mirror Deck Rotator needs a licence to copy trades.\n\n" + licMessage
                        + "\n\nClick GET TRIAL for a free 7-day trial key (instant, no payment), or BUY / GET KEY to buy a one-time licence. The dashboard keeps working without a licence.",
                        "Mirror Deck Rotator - licence"); return;
                }
                if (duplicateBlocked)
                {
                    System.Windows.MessageBox.Show("Another Mirror Deck Rotator is already running for this master account. " +
                        "Remove one of them.", "Mirror Deck Rotator"); return;
                }
                if (masterAccount == null || followers.Count == 0)
                {
                    System.Windows.MessageBox.Show("Set a master account and at least one follower in the indicator properties first.",
                        "Mirror Deck Rotator"); return;
                }
                if (!ConfirmRisk()) return;

                RefreshConnectionStates();
                // Positions are read outside the lock, then applied in one step under it.
                var seed = TakeSeed();
                lock (sync)
                {
                    ApplySeedLocked(seed);
                    // A position already open on the master when copying is switched
                    // on is ignored until the master goes flat for the first time.
                    foreach (var key in masterPos.Where(kv => kv.Value != 0).Select(kv => kv.Key).ToList())
                    {
                        // A master position already open is ignored on its current side, so
                        // followers are not moved into a trade they missed the start of.
                        ignoredSign[key] = Sign(masterPos[key]);
                        LogMessage("Master already holds " + key + " " + masterPos[key] + ": ignored until the master is flat.", true);
                    }
                    // Enabled inside the lock, after the seed, so a master fill never sees copying
                    // on with old positions.
                    copyEnabled = true;
                }
                RefreshButtonAppearance(); // show the new state straight away
                UpdatePanel();
                LogMessage("Trade copying ENABLED (" + RotationMode + ", " + AccountsPerTurn + " per turn).", true);
            }
            catch (Exception ex)
            {
                copyEnabled = false; RefreshButtonAppearance();
                AddIssue("Could not start copying: " + ex.Message);
            }
        }

        private void OnBuyClick(object sender, RoutedEventArgs e)
        {
            OpenBuyPage();
        }

        private void OnTrialClick(object sender, RoutedEventArgs e)
        {
            OpenTrialPage();
        }

        // Skips to the next account(s) right away, while the master is flat (so the
        // next trade goes to different accounts).
        private void OnNextButtonClick(object sender, RoutedEventArgs e)
        {
            // The checks and the skip happen under one lock, so a fill cannot start a trade
            // between them.
            lock (sync)
            {
                PrunePendingLocked();
                // Refused while the master is in a trade or any follower has an order pending.
                if (MasterInTradeLocked() || followers.Any(f => f.Pending.Count > 0))
                {
                    AddIssueLocked("NEXT only works while the master is flat and no order is in flight.");
                    return;
                }
                MarkBlockedLocked();
                // Blocked flags are set first so the skip steps past the same accounts a pick
                // would choose.
                rot.Skip(RotCore.TradingDay(DateTime.Now, NewDayStartsAt), Rules());
                stateDirty = true;
            }
            UpdatePanel();
        }

        private void OnResetButtonClick(object sender, RoutedEventArgs e)
        {
            // Refused while copying, so the rotation never restarts under an open copied trade.
            if (copyEnabled)
            {
                System.Windows.MessageBox.Show("Switch copying off first.", "Mirror Deck Rotator");
                return;
            }
            if (System.Windows.MessageBox.Show(
                    "Start the rotation again?\n\nEvery account becomes available (including passed and stopped ones), and profit and loss are counted from now.",
                    "Mirror Deck Rotator - reset",
                    System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning)
                != System.Windows.MessageBoxResult.Yes) return;

            // Rotation and issues are cleared together; the next timer tick takes new bases and
            // saves.
            lock (sync) { rot.Reset(); recentIssues.Clear(); stateDirty = true; }
            UpdatePanel();
        }

        // Re-reads every account and puts the followers back in line. For recovering
        // after a disconnection or a rejected order. Never runs while copying is off:
        // the copier must not touch anything the user has not switched on.
        private void OnSyncButtonClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Nothing is sent while copying is off.
                if (!copyEnabled)
                {
                    System.Windows.MessageBox.Show("Switch copying on first. SYNC re-reads all positions and corrects the followers.", "Mirror Deck Rotator");
                    return;
                }

                bool inFlight;
                lock (sync)
                {
                    PrunePendingLocked();
                    // Orders still filling would be counted twice by a fresh read, so SYNC waits
                    // until they finish.
                    inFlight = followers.Any(f => f.Pending.Values.Any(p => !p.Terminal && p.FilledSigned != p.SignedQty));
                }
                if (inFlight)
                {
                    AddIssue("SYNC skipped: follower orders are still being filled. Wait a few seconds and press SYNC again.");
                    UpdatePanel();
                    return;
                }

                RefreshConnectionStates();
                var seed = TakeSeed();
                var submit = new List<PendingSubmit>();
                lock (sync)
                {
                    // still on the same side = the same ignored position as before
                    var keep = new Dictionary<string, int>(ignoredSign);
                    // The seed replaces every tracked position and clears pending orders and
                    // problems.
                    ApplySeedLocked(seed);
                    // An ignored position stays ignored only while the master is still on the same
                    // side; a master that has gone flat or reversed since then is copied normally.
                    foreach (var kv in keep)
                        if (GetMaster(kv.Key) != 0 && Sign(GetMaster(kv.Key)) == kv.Value)
                            ignoredSign[kv.Key] = kv.Value;
                    // Old issue lines are cleared, since the seed has just cleared every
                    // follower's problem.
                    recentIssues.Clear();

                    // The master is in a trade but no account holds the turn: start one.
                    if (MasterInTradeLocked() && !followers.Any(f => f.R.InTurn)) StartTurnLocked();

                    // Every known instrument is checked, not only the master's, so a follower
                    // holding something the master does not is brought to 0.
                    foreach (string key in instruments.Keys.ToList())
                        submit.AddRange(BuildOrdersLocked(key, false));
                }
                SubmitAll(submit);
                LogMessage("SYNC: positions re-read, " + submit.Count + " corrective order(s) sent.", true);
                UpdatePanel();
            }
            catch (Exception ex) { AddIssue("SYNC failed: " + ex.Message); }
        }

        private void OnFlattenButtonClick(object sender, RoutedEventArgs e)
        {
            try
            {
                if (System.Windows.MessageBox.Show("Switch copying OFF and close every position on the follower accounts?\n\nThe master account is not touched.",
                        "Mirror Deck Rotator - flatten followers",
                        System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes) return;

                // Copying goes off first so a master fill arriving meanwhile cannot open new
                // follower positions.
                copyEnabled = false;
                RefreshButtonAppearance(); // let the user see flattening is in progress

                foreach (var f in followerArray)
                {
                    try
                    {
                        var instrs = new List<Instrument>();
                        // Open instruments are listed under the collection's lock, then flattened
                        // outside it.
                        lock (f.Acc.Positions)
                        {
                            foreach (var p in f.Acc.Positions.ToList())
                                if (p.MarketPosition != MarketPosition.Flat && p.Quantity != 0) instrs.Add(p.Instrument);
                        }
                        // Only instruments with an open position are sent to Flatten; a failure on
                        // one account is reported and the rest are still flattened.
                        if (instrs.Count > 0) { f.Acc.Flatten(instrs); LogMessage("Flatten sent to " + f.Acc.Name + " (" + instrs.Count + " instrument(s)).", true); }
                    }
                    catch (Exception ex) { AddIssue("Flatten failed on " + f.Acc.Name + ": " + ex.Message + ". Close it by hand."); }
                }
                UpdatePanel();
            }
            catch (Exception ex) { AddIssue("Flatten failed: " + ex.Message); }
        }

        #region Logging
        /// <summary>
        /// With always false, the message prints only when LogToOutput is on.
        /// </summary>
        private void LogMessage(string message, bool always)
        {
            if (always || LogToOutput)
                Print("[Rotator] " + DateTime.Now.ToString("HH:mm:ss") + " - " + message);
        }
        #endregion

        #region Misc
        /// <summary>
        /// The name shown on the chart and in the indicator list.
        /// </summary>
        public override string DisplayName { get { return "Mirror Deck Rotator 1.1"; } }
        #endregion
    }
}
