// Stand-in for the NinjaTrader 8 platform: the NinjaScript base types the indicator is written against.
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;
using NinjaTrader.Cbi;
using NinjaTrader.Gui.Chart;

namespace NinjaTrader.NinjaScript
{
    public enum State { SetDefaults, Configure, DataLoaded, Historical, Terminated }

    public enum Calculate { OnBarClose }

    /// <summary>
    /// Marks a property the host shows and saves with the indicator.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class NinjaScriptPropertyAttribute : Attribute { }

    /// <summary>
    /// Offers the names of Account.All as the drop-down of an account name property.
    /// </summary>
    public class AccountNameConverter : TypeConverter
    {
        public override bool GetStandardValuesSupported(ITypeDescriptorContext context) { return true; }

        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            lock (Account.All) return new StandardValuesCollection(Account.All.Select(a => a.Name).ToArray());
        }
    }
}

namespace NinjaTrader.NinjaScript.Indicators
{
    /// <summary>
    /// Base of every indicator: the host fills the members below and walks it through its states
    /// with SetState.
    /// </summary>
    public class Indicator
    {
        public State State { get; private set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public Calculate Calculate { get; set; }
        public bool IsOverlay { get; set; }
        public bool DisplayInDataBox { get; set; }
        public bool DrawOnPricePanel { get; set; }
        public bool PaintPriceMarkers { get; set; }
        public bool IsSuspendedWhileInactive { get; set; }
        public Instrument Instrument { get; set; }
        public ChartControl ChartControl { get; set; }

        /// <summary>
        /// The elements laid over the chart: what is added here shows on the ChartControl.
        /// </summary>
        public UIElementCollection UserControlCollection { get { return ChartControl.Children; } }

        public virtual string DisplayName { get { return Name; } }

        /// <summary>
        /// Called by the host for each state, in order.
        /// </summary>
        public void SetState(State state)
        {
            State = state;
            OnStateChange();
        }

        protected virtual void OnStateChange() { }

        protected virtual void OnBarUpdate() { }

        public void Print(string text) { Console.WriteLine(text); }
    }
}
