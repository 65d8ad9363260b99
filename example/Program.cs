// The start: does NinjaTrader's part for the indicator, with the stand-in in stubs/NinjaTrader.
// It creates the accounts and a chart, walks the indicator through its states and runs the chart.
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.Indicators;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // The saved licence key and the saved rotation go under this folder.
        Globals.UserDataDir = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "MirrorDeckRotator.Example");

        // A master and two followers, each connected and worth 50,000.
        foreach (string name in new[] { "Sim101", "Sim102", "Sim103" })
        {
            var account = new Account { Name = name, Connection = new Connection { Status = ConnectionStatus.Connected } };
            account.Set(AccountItem.NetLiquidation, 50000);
            lock (Account.All) Account.All.Add(account);
        }

        // The chart on the left and the Chart Trader on the right, where UnderChartTrader finds it.
        var chartControl = new ChartControl();
        var chartTrader = new ChartTrader { Name = "ChartWindowChartTraderControl", Content = new Grid() };
        var layout = new Grid();
        layout.ColumnDefinitions.Add(new ColumnDefinition());
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(chartTrader, 1);
        layout.Children.Add(chartControl);
        layout.Children.Add(chartTrader);
        var chart = new Chart { Title = "ES 03-27", Content = layout, Width = 1200, Height = 700 };
        chart.Closed += (s, e) => chart.Dispatcher.InvokeShutdown();
        chart.Show();

        // The property dialog's part: defaults first, then the accounts chosen.
        var rotator = new MirrorDeckRotator();
        rotator.SetState(State.SetDefaults);
        rotator.MasterAccountName = "Sim101";
        rotator.Account1 = "Sim102";
        rotator.Account2 = "Sim103";
        rotator.ChartControl = chartControl;
        rotator.Instrument = new Instrument { FullName = "ES 03-27", MasterInstrument = new MasterInstrument { Name = "ES" } };
        rotator.SetState(State.Configure);
        rotator.SetState(State.DataLoaded);
        rotator.SetState(State.Historical);

        // The panel is built and redrawn on this dispatcher until the chart is closed.
        Dispatcher.Run();
        rotator.SetState(State.Terminated);
    }
}
