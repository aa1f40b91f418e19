// Does the host platform's part: loads the strategy, applies the settings a user would give
// in its dialog (e-mail, port, path, each optional), and walks it through its states.
using System;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.Strategies;

class Program
{
    static void Main(string[] args)
    {
        var strategy = new ReplicadorATMFenmeTo();
        strategy.SetState(State.SetDefaults);
        if (args.Length > 0) strategy.EmailLicenca = args[0];
        if (args.Length > 1) strategy.Port = int.Parse(args[1]);
        if (args.Length > 2) strategy.Path = args[2];
        strategy.SetState(State.Realtime);
        Console.ReadLine();
        strategy.SetState(State.Terminated);
    }
}
