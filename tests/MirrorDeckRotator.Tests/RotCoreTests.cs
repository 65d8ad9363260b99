/*
 * Checks the rotation core through xunit facts: each builds a RotCore with Core, drives it with
 * StartTurn, Evaluate, Preview, Skip or Reset, and asserts the account indices a turn hands out or
 * the fields left on each RotAccount. Turn collects one StartTurn result so a whole turn can be
 * compared at once. Day-bound rules are driven by passing Monday or Tuesday as the trading day,
 * and TradingDay is checked against its cut-off time.
 */
using System;
using System.Linq;
using NinjaTrader.NinjaScript.Indicators;
using Xunit;
using AcctState = NinjaTrader.NinjaScript.Indicators.MirrorDeckRotator.AcctState;
using RotAccount = NinjaTrader.NinjaScript.Indicators.MirrorDeckRotator.RotAccount;
using RotCore = NinjaTrader.NinjaScript.Indicators.MirrorDeckRotator.RotCore;
using RotRules = NinjaTrader.NinjaScript.Indicators.MirrorDeckRotator.RotRules;

public class RotCoreTests
{
    /// <summary>
    /// Tuesday is derived from Monday, so the two are always exactly one calendar day apart.
    /// </summary>
    static readonly DateTime Monday = new DateTime(2026, 12, 14), Tuesday = Monday.AddDays(1);

    // A core holding count fresh accounts, as InitializeAccounts fills it.
    static RotCore Core(int count)
    {
        var core = new RotCore();
        // Accounts are added in order, so index i in a turn is the i-th account added here; none
        // has been evaluated yet.
        for (int i = 0; i < count; i++) core.Accounts.Add(new RotAccount());
        return core;
    }

    /// <summary>
    /// Whatever StartTurn returns is read exactly once here, so each call to Turn starts one turn.
    /// </summary>
    static int[] Turn(RotCore core, DateTime day, RotRules rules) { return core.StartTurn(day, rules).ToArray(); }

    [Fact]
    public void EveryTradeHandsEachTurnToTheNextAccount()
    {
        var core = Core(3);
        var rules = new RotRules { Mode = MdrRotationMode.EveryTrade, PerTurn = 1 };
        // Single fails the fact unless each turn hands out exactly one account; four turns over
        // three accounts show the order wrapping from 2 back to 0.
        var turns = Enumerable.Range(0, 4).Select(_ => core.StartTurn(Monday, rules).Single()).ToArray();
        Assert.Equal(new[] { 0, 1, 2, 0 }, turns);
    }

    [Fact]
    public void EveryTradeWithTwoPerTurnWrapsAround()
    {
        var core = Core(3);
        var rules = new RotRules { Mode = MdrRotationMode.EveryTrade, PerTurn = 2 };
        Assert.Equal(new[] { 0, 1 }, Turn(core, Monday, rules));
        // The second turn starts where the first stopped and wraps past the last account, giving 2
        // then 0.
        Assert.Equal(new[] { 2, 0 }, Turn(core, Monday, rules));
    }

    [Fact]
    public void BlockedAccountsArePassedOverAndNoEligibleAccountGivesAnEmptyTurn()
    {
        var core = Core(3);
        var rules = new RotRules { Mode = MdrRotationMode.EveryTrade, PerTurn = 1 };
        core.Accounts[0].Blocked = true;
        Assert.Equal(new[] { 1 }, Turn(core, Monday, rules));
        foreach (var a in core.Accounts) a.Blocked = true;
        // With every account blocked the turn is empty, and the account picked in the previous
        // turn must no longer be marked InTurn.
        Assert.Empty(Turn(core, Monday, rules));
        Assert.DoesNotContain(core.Accounts, a => a.InTurn);
    }

    [Fact]
    public void MaxTradesPerDayRefusesAnAccountUntilTheNextTradingDay()
    {
        // UntilLimit keeps an account, and every kept turn still counts towards the cap.
        var core = Core(2);
        var rules = new RotRules { Mode = MdrRotationMode.UntilLimit, PerTurn = 1, MaxTradesPerDay = 2 };
        // Trace with a cap of 2: account 0 is kept for two turns, then refused; account 1 takes
        // the next two; a fifth turn on Monday finds both at the cap.
        var monday = Enumerable.Range(0, 4).Select(_ => Turn(core, Monday, rules).Single()).ToArray();
        Assert.Equal(new[] { 0, 0, 1, 1 }, monday);
        Assert.Empty(Turn(core, Monday, rules));
        // Tuesday is a new trading day, so the counts start again and account 0 is first once
        // more.
        Assert.Equal(new[] { 0 }, Turn(core, Tuesday, rules));
    }

    [Fact]
    public void EveryDayKeepsTheAccountsForTheTradingDay()
    {
        var core = Core(3);
        var rules = new RotRules { Mode = MdrRotationMode.EveryDay, PerTurn = 1 };
        Assert.Equal(new[] { 0 }, Turn(core, Monday, rules));
        // Under EveryDay a second turn on the same day gets the same account; only the next day
        // moves on to index 1.
        Assert.Equal(new[] { 0 }, Turn(core, Monday, rules));
        Assert.Equal(new[] { 1 }, Turn(core, Tuesday, rules));
    }

    [Fact]
    public void UntilLimitReplacesOnlyTheAccountThatReachedALimit()
    {
        var core = Core(3);
        var rules = new RotRules { Mode = MdrRotationMode.UntilLimit, PerTurn = 2, ProfitTarget = 1000 };
        // Each account's base is set at 50,000, so 51,000 later is exactly the 1,000 target above
        // its start.
        foreach (var a in core.Accounts) core.Evaluate(a, 50000, Monday, rules);
        Assert.Equal(new[] { 0, 1 }, Turn(core, Monday, rules));
        Assert.Equal(new[] { 0, 1 }, Turn(core, Monday, rules));
        core.Evaluate(core.Accounts[1], 51000, Monday, rules);
        // Account 1 has passed, so only its place is refilled, by account 2, while account 0 keeps
        // its place.
        Assert.Equal(new[] { 0, 2 }, Turn(core, Monday, rules));
        // No account is left for the free place, and the kept one is not picked twice.
        core.Evaluate(core.Accounts[2], 51000, Monday, rules);
        Assert.Equal(new[] { 0 }, Turn(core, Monday, rules));
    }

    [Fact]
    public void EvaluateTakesTheFirstPositiveValueAsItsBases()
    {
        var core = new RotCore();
        var a = new RotAccount();
        var rules = new RotRules();
        // Each of NaN, infinity, zero and a negative value must be refused, with Evaluate
        // returning false.
        foreach (double bad in new[] { double.NaN, double.PositiveInfinity, 0, -10 })
        {
            Assert.False(core.Evaluate(a, bad, Monday, rules));
            // A refused value sets nothing: Start, DayStart and Value all stay NaN.
            Assert.True(double.IsNaN(a.Start) && double.IsNaN(a.DayStart) && double.IsNaN(a.Value));
        }
        core.Evaluate(a, 50000, Monday, rules);
        core.Evaluate(a, 50400, Monday, rules);
        // The first good value, 50,000, becomes both Start and DayStart; the second only moves
        // Value to 50,400.
        Assert.Equal(new[] { 50000.0, 50000, 50400 }, new[] { a.Start, a.DayStart, a.Value });
    }

    [Fact]
    public void TargetAndMaxLossAreFinalAndReportedOnce()
    {
        var core = new RotCore();
        var rules = new RotRules { ProfitTarget = 1000, MaxLoss = 500 };
        RotAccount win = new RotAccount(), lose = new RotAccount();
        core.Evaluate(win, 50000, Monday, rules);
        core.Evaluate(lose, 50000, Monday, rules);

        // 51,000 minus 50,000 is 1,000, which meets the target, so the change is reported as true.
        Assert.True(core.Evaluate(win, 51000, Monday, rules));
        Assert.Equal(AcctState.Passed, win.State);
        Assert.Equal("target reached", win.Reason);
        // The account has already passed, so a further gain reports nothing new.
        Assert.False(core.Evaluate(win, 51200, Monday, rules));
        // 50,000 minus 49,500 is 500, so a loss exactly equal to MaxLoss is enough to stop the
        // account.
        Assert.True(core.Evaluate(lose, 49500, Monday, rules));
        Assert.Equal(AcctState.Stopped, lose.State);

        // A new trading day, even past the other limit, leaves both where they are.
        Assert.False(core.Evaluate(win, 49000, Tuesday, rules));
        Assert.False(core.Evaluate(lose, 51000, Tuesday, rules));
        Assert.Equal(AcctState.Passed, win.State);
        Assert.Equal(AcctState.Stopped, lose.State);
    }

    [Fact]
    public void DailyStopsLastUntilTheNextTradingDay()
    {
        var core = new RotCore();
        var rules = new RotRules { DailyProfit = 300, DailyLoss = 200 };
        RotAccount up = new RotAccount(), down = new RotAccount();
        core.Evaluate(up, 50000, Monday, rules);
        core.Evaluate(down, 50000, Monday, rules);

        // A gain of exactly 300 and a loss of exactly 200 meet the daily profit and daily loss
        // stops.
        Assert.True(core.Evaluate(up, 50300, Monday, rules));
        Assert.True(core.Evaluate(down, 49800, Monday, rules));
        Assert.Equal(new[] { AcctState.DayDone, AcctState.DayDone }, new[] { up.State, down.State });
        Assert.Equal(new[] { "daily profit stop", "daily loss stop" }, new[] { up.Reason, down.Reason });
        // A further gain on the same day is not reported again while the account is DayDone.
        Assert.False(core.Evaluate(up, 50400, Monday, rules));

        // Tuesday's first value is the new daily base, so yesterday's gain does not stop it again.
        Assert.False(core.Evaluate(up, 50300, Tuesday, rules));
        Assert.False(core.Evaluate(down, 49800, Tuesday, rules));
        Assert.Equal(new[] { AcctState.Ready, AcctState.Ready }, new[] { up.State, down.State });
    }

    [Fact]
    public void OnlyAnInTurnAccountWithFlattenOnLimitIsForcedOut()
    {
        var core = new RotCore();
        var flatten = new RotRules { MaxLoss = 500, FlattenOnLimit = true };
        var keep = new RotRules { MaxLoss = 500, FlattenOnLimit = false };
        RotAccount inTurn = new RotAccount { InTurn = true }, waiting = new RotAccount(), kept = new RotAccount { InTurn = true };
        // Each account loses 1,000 against a MaxLoss of 500, so all three reach the limit.
        foreach (var pair in new[] { Tuple.Create(inTurn, flatten), Tuple.Create(waiting, flatten), Tuple.Create(kept, keep) })
        {
            core.Evaluate(pair.Item1, 50000, Monday, pair.Item2);
            Assert.True(core.Evaluate(pair.Item1, 49000, Monday, pair.Item2));
        }
        // Only the account that was in turn and whose rules set FlattenOnLimit is marked
        // ForcedOut.
        Assert.Equal(new[] { true, false, false }, new[] { inTurn.ForcedOut, waiting.ForcedOut, kept.ForcedOut });
    }

    [Fact]
    public void SkipHandsTheNextTurnToTheAccountsAfterThePreviewOrAfterTheKeptOnes()
    {
        var fresh = Core(3);
        var everyTrade = new RotRules { Mode = MdrRotationMode.EveryTrade, PerTurn = 1 };
        // Preview shows index 0 for the next turn without starting it.
        Assert.Equal(new[] { 0 }, fresh.Preview(Monday, everyTrade).ToArray());
        fresh.Skip(Monday, everyTrade);
        // Skip passed over the previewed turn, so the real turn begins at index 1.
        Assert.Equal(new[] { 1 }, Turn(fresh, Monday, everyTrade));

        var held = Core(3);
        var untilLimit = new RotRules { Mode = MdrRotationMode.UntilLimit, PerTurn = 1 };
        Assert.Equal(new[] { 0 }, Turn(held, Monday, untilLimit));
        // Under UntilLimit the kept account 0 is what Skip passes over, so index 1 takes the next
        // turn.
        held.Skip(Monday, untilLimit);
        Assert.Equal(new[] { 1 }, Turn(held, Monday, untilLimit));
    }

    [Fact]
    public void ResetMakesEveryAccountReadyAgainFromThePointerAtZero()
    {
        var core = Core(3);
        var rules = new RotRules { Mode = MdrRotationMode.EveryTrade, PerTurn = 1, ProfitTarget = 1000 };
        foreach (var a in core.Accounts) core.Evaluate(a, 50000, Monday, rules);
        Turn(core, Monday, rules);
        // Before Reset the order has moved on, every account has bases and account 0 has passed,
        // so the checks below show Reset clears each of these.
        core.Evaluate(core.Accounts[0], 51000, Monday, rules);

        core.Reset();
        Assert.Equal(0, core.Pointer);
        Assert.All(core.Accounts, a =>
        {
            Assert.Equal(AcctState.Ready, a.State);
            Assert.True(double.IsNaN(a.Start) && double.IsNaN(a.DayStart) && double.IsNaN(a.Value));
            Assert.Equal(0, a.TradesToday);
            Assert.False(a.InTurn || a.ForcedOut);
        });
    }

    [Fact]
    public void TradingDayChangesAtTheGivenTime()
    {
        // With 1800, 17:59 on Monday still belongs to Monday.
        Assert.Equal(Monday, RotCore.TradingDay(Monday.AddHours(17).AddMinutes(59), 1800));
        // At 18:00 the trading day has already moved on to Tuesday.
        Assert.Equal(Tuesday, RotCore.TradingDay(Monday.AddHours(18), 1800));
        // With 0, even 23:59 still belongs to the calendar day it falls on.
        Assert.Equal(Monday, RotCore.TradingDay(Monday.AddHours(23).AddMinutes(59), 0));
    }
}
