// Stand-in for the host trading platform (namespaces NinjaTrader.*), which is not here.
// Written from the callers in src/ and holding only what they use: it lets the strategy
// build and run outside the platform. Print and the order calls write one line each to
// standard output, where the platform would show its output window and place orders.
using System;
using System.ComponentModel;
using NinjaTrader.Cbi;

namespace NinjaTrader.Gui { }
namespace NinjaTrader.Gui.SuperDom { }
namespace NinjaTrader.Gui.Tools { }
namespace NinjaTrader.Data { }
namespace NinjaTrader.Core.FloatingPoint { }

namespace NinjaTrader.Core
{
    public class CoreEnumConverter : EnumConverter
    {
        public CoreEnumConverter(Type type) : base(type) { }
    }
}

namespace NinjaTrader.Cbi
{
    public enum OrderAction { Buy, Sell }
    public enum OrderType { Market }
    public enum TimeInForce { Day }
    public enum MarketPosition { Flat, Long, Short }
    public enum ErrorCode { NoError }

    public class Position
    {
        public MarketPosition MarketPosition { get; set; }
    }
}

namespace NinjaTrader.NinjaScript
{
    public enum State { SetDefaults, Realtime, Terminated }
    public enum Calculate { OnBarClose }
    public enum EntryHandling { AllEntries }

    [AttributeUsage(AttributeTargets.Property)]
    public class NinjaScriptPropertyAttribute : Attribute { }
}

namespace NinjaTrader.NinjaScript.PerformanceMetrics
{
    public class PerformanceMetricBase { }
}

namespace NinjaTrader.NinjaScript.Strategies
{
    public class Strategy
    {
        private readonly object eventLock = new object();

        public string Name { get; set; }
        public State State { get; private set; }
        public Calculate Calculate { get; set; }
        public int EntriesPerDirection { get; set; }
        public EntryHandling EntryHandling { get; set; }
        public Position Position { get; } = new Position();

        // The host's way of walking a strategy through its states.
        public void SetState(State state)
        {
            State = state;
            OnStateChange();
        }

        protected virtual void OnStateChange() { }

        protected virtual void OnBarUpdate() { }

        public void Print(object value)
        {
            Console.WriteLine(value);
        }

        // Runs the action at once, one at a time per strategy, as the host's event thread would.
        public void TriggerCustomEvent(Action<object> action, object state)
        {
            lock (eventLock)
            {
                action(state);
            }
        }

        public void AtmStrategyCreate(OrderAction action, OrderType orderType, double limitPrice, double stopPrice, TimeInForce timeInForce,
            string orderId, string templateName, string atmStrategyId, Action<ErrorCode, string> callback)
        {
            Console.WriteLine("AtmStrategyCreate " + action + " " + templateName + " " + atmStrategyId);
            callback(ErrorCode.NoError, atmStrategyId);
        }

        public void AtmStrategyClose(string atmStrategyId)
        {
            Console.WriteLine("AtmStrategyClose " + atmStrategyId);
        }

        public void ExitLong()
        {
            Console.WriteLine("ExitLong");
        }

        public void ExitShort()
        {
            Console.WriteLine("ExitShort");
        }
    }
}
