// Stand-in for the NinjaTrader 8 platform: the chart window and the controls on it.
using System.Windows;
using System.Windows.Controls;

namespace NinjaTrader.Gui.Chart
{
    /// <summary>
    /// The chart's drawing area; indicators lay their own elements over it.
    /// </summary>
    public class ChartControl : Grid { }

    /// <summary>
    /// The Chart Trader beside the chart; its Content is a Grid.
    /// </summary>
    public class ChartTrader : ContentControl { }

    /// <summary>
    /// The window that holds a chart.
    /// </summary>
    public class Chart : Window
    {
        /// <summary>
        /// The element of that name in the window, or null.
        /// </summary>
        public DependencyObject FindFirst(string name) { return LogicalTreeHelper.FindLogicalNode(this, name); }
    }
}
