using System;
using System.Collections.Generic;
using System.Linq;
using NinjaTrader.NinjaScript.Indicators;
using Xunit;
using RotCore = NinjaTrader.NinjaScript.Indicators.MirrorDeckRotator.RotCore;
using RotAccount = NinjaTrader.NinjaScript.Indicators.MirrorDeckRotator.RotAccount;
using RotRules = NinjaTrader.NinjaScript.Indicators.MirrorDeckRotator.RotRules;

public class RotCoreTests
{
    static readonly DateTime Monday = new DateTime(2026, 12, 14);

    // A core holding count fresh accounts, as InitializeAccounts fills it.
    static RotCore Core(int count)
    {
        var core = new RotCore();
        for (int i = 0; i < count; i++) core.Accounts.Add(new RotAccount());
        return core;
    }

    [Fact]
    public void EveryTradeHandsEachTurnToTheNextAccount()
    {
        var core = Core(3);
        var rules = new RotRules { Mode = MdrRotationMode.EveryTrade, PerTurn = 1 };
        var turns = Enumerable.Range(0, 4).Select(_ => core.StartTurn(Monday, rules).Single()).ToList();
        Assert.Equal(new List<int> { 0, 1, 2, 0 }, turns);
    }
}
