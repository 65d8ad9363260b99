// Stand-in for the NinjaTrader 8 platform: accounts, orders, executions and positions.
using System;
using System.Collections.Generic;

namespace NinjaTrader.Cbi
{
    public enum OrderState { Filled, Cancelled, Rejected }
    public enum OrderAction { Buy, BuyToCover, Sell, SellShort }
    public enum OrderType { Market }
    public enum OrderEntry { Automated }
    public enum TimeInForce { Day }
    public enum MarketPosition { Flat, Long, Short }
    public enum AccountItem { CashValue, NetLiquidation, UnrealizedProfitLoss }
    public enum Currency { UsDollar }
    public enum ConnectionStatus { Connected }

    public class MasterInstrument
    {
        public string Name { get; set; }
    }

    public class Instrument
    {
        public string FullName { get; set; }
        public MasterInstrument MasterInstrument { get; set; }
    }

    public class Connection
    {
        public ConnectionStatus Status { get; set; }
    }

    public class Order
    {
        public string Name { get; set; }
        public OrderAction OrderAction { get; set; }
        public int Quantity { get; set; }
        public Instrument Instrument { get; set; }
    }

    public class Execution
    {
        public Account Account { get; set; }
        public Instrument Instrument { get; set; }
        public Order Order { get; set; }
        public int Quantity { get; set; }
        public double Price { get; set; }
        public string ExecutionId { get; set; }
    }

    public class ExecutionEventArgs : EventArgs
    {
        public Execution Execution { get; set; }
    }

    public class OrderEventArgs : EventArgs
    {
        public Order Order { get; set; }
        public OrderState OrderState { get; set; }
        public string Comment { get; set; }
    }

    public class Position
    {
        public Instrument Instrument { get; set; }
        public MarketPosition MarketPosition { get; set; }
        public int Quantity { get; set; }
    }

    /// <summary>
    /// One trading account as the host holds it: what the host sets is what the indicator reads.
    /// </summary>
    public class Account
    {
        /// <summary>
        /// Every account the host knows; callers lock it while they look names up.
        /// </summary>
        public static readonly List<Account> All = new List<Account>();

        readonly Dictionary<AccountItem, double> items = new Dictionary<AccountItem, double>();
        readonly List<Order> orders = new List<Order>();

        public string Name { get; set; }
        public Connection Connection { get; set; }
        /// <summary>
        /// Open positions; callers lock the list while they read it.
        /// </summary>
        public List<Position> Positions { get; } = new List<Position>();

        public event EventHandler<ExecutionEventArgs> ExecutionUpdate;
        public event EventHandler<OrderEventArgs> OrderUpdate;

        /// <summary>
        /// Sets the value Get returns for that item.
        /// </summary>
        public void Set(AccountItem item, double value) { lock (items) items[item] = value; }

        /// <summary>
        /// The value the host set for that item, or 0 when none was set.
        /// </summary>
        public double Get(AccountItem item, Currency currency)
        {
            double v;
            lock (items) items.TryGetValue(item, out v);
            return v;
        }

        public Order CreateOrder(Instrument instrument, OrderAction action, OrderType orderType, OrderEntry orderEntry,
            TimeInForce timeInForce, int quantity, double limitPrice, double stopPrice, string oco, string name,
            DateTime gtd, object custom)
        {
            return new Order { Name = name, OrderAction = action, Quantity = quantity, Instrument = instrument };
        }

        /// <summary>
        /// Keeps the orders on the account.
        /// </summary>
        public void Submit(IEnumerable<Order> submitted) { lock (orders) orders.AddRange(submitted); }

        /// <summary>
        /// Closes the account's positions in the instruments given.
        /// </summary>
        public void Flatten(ICollection<Instrument> instruments)
        {
            lock (Positions) Positions.RemoveAll(p => instruments.Contains(p.Instrument));
        }
    }
}
