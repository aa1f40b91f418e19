using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.Strategies;
using Xunit;

// Every test reads standard output, so they live in one class and run one at a time.
public class ReplicadorATMFenmeToTests : IDisposable
{
    private readonly StringWriter output = new StringWriter();
    private readonly TextWriter console = Console.Out;
    private readonly ReplicadorATMFenmeTo strategy = new ReplicadorATMFenmeTo();

    public ReplicadorATMFenmeToTests()
    {
        // Synchronized because the strategy can print from threads other than the test's, which is
        // why the Realtime test has to poll Output.
        Console.SetOut(TextWriter.Synchronized(output));
        strategy.SetState(State.SetDefaults);
    }

    public void Dispose()
    {
        // Terminating before the console is restored lets the strategy's last prints be captured
        // and stops its listener.
        strategy.SetState(State.Terminated);
        Console.SetOut(console);
    }

    private string Output => output.ToString();

    private static int FreePort()
    {
        // Port 0 lets the OS choose a free port, which is stopped at once so the strategy can bind
        // it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    // Where the licence's success would: set the flag and start the listener.
    private void Listen(bool licenceValidated = true)
    {
        strategy.Port = FreePort();
        const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
        // SetValue throws if GetField returns null, which happens when no private instance field
        // has this name.
        typeof(ReplicadorATMFenmeTo).GetField("licencaValidada", flags).SetValue(strategy, licenceValidated);
        typeof(ReplicadorATMFenmeTo).GetMethod("StartServer", flags).Invoke(strategy, null);
    }

    private string Send(string method, string path, string body)
    {
        using (var client = new TcpClient("127.0.0.1", strategy.Port))
        {
            NetworkStream stream = client.GetStream();
            // Content-Length is body.Length, which equals the byte count only because every body
            // here is ASCII.
            byte[] request = Encoding.ASCII.GetBytes(
                $"{method} {path} HTTP/1.1\r\nHost: localhost\r\nContent-Length: {body.Length}\r\n\r\n{body}");
            stream.Write(request, 0, request.Length);
            // Only the status line is read, e.g. "HTTP/1.1 200 OK", and the rest of the response
            // is dropped.
            return new StreamReader(stream).ReadLine();
        }
    }

    private void AssertRefused()
    {
        // Passes only if the connection fails, meaning nothing is listening on the port.
        Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", strategy.Port).Close());
    }

    [Fact]
    public void SetDefaults_SetsNameOrderHandlingAndSettings()
    {
        Assert.Equal("MT5SignalListener", strategy.Name);
        Assert.Equal(Calculate.OnBarClose, strategy.Calculate);
        Assert.Equal(50, strategy.EntriesPerDirection);
        Assert.Equal(EntryHandling.AllEntries, strategy.EntryHandling);
        Assert.Equal("Email de Login do E.A.D", strategy.EmailLicenca);
        Assert.Equal(8025, strategy.Port);
        Assert.Equal("signal", strategy.Path);
    }

    [Fact]
    public void Realtime_LicenceServerOutOfReach_PrintsBlockedAndStartsNoListener()
    {
        strategy.Port = FreePort();
        strategy.SetState(State.Realtime);
        // Waits at most 300 × 100 ms = 30 s for the licence check's result to be printed.
        for (int i = 0; i < 300 && !Output.Contains("UUID"); i++)
            Thread.Sleep(100);

        Assert.Matches(@"UUID bloqueado para este email - UUID: \d+", Output);
        AssertRefused();
    }

    [Fact]
    public void Signals_BuyAndSellThroughHft_ThenCloseAllAndFlatten()
    {
        Listen();

        Assert.Equal("HTTP/1.1 200 OK", Send("POST", "/signal", "1"));
        // With a trailing slash the request is still accepted as the signal path.
        Assert.Equal("HTTP/1.1 200 OK", Send("POST", "/signal/", "2"));
        string buyId = Regex.Match(Output, "AtmStrategyCreate Buy HFT (\\S+)").Groups[1].Value;
        string sellId = Regex.Match(Output, "AtmStrategyCreate Sell HFT (\\S+)").Groups[1].Value;
        Assert.NotEmpty(buyId);
        Assert.NotEmpty(sellId);

        // A long position makes signal 3 expect ExitLong rather than ExitShort.
        strategy.Position.MarketPosition = MarketPosition.Long;
        Assert.Equal("HTTP/1.1 200 OK", Send("POST", "/signal", "3"));
        Assert.Contains("AtmStrategyClose " + buyId, Output);
        Assert.Contains("AtmStrategyClose " + sellId, Output);
        Assert.Contains("ExitLong", Output);
        Assert.Contains("Cancelando todas as ordens", Output);
    }

    [Theory]
    [InlineData("POST", "/other")]
    [InlineData("GET", "/signal")]
    public void Listener_OtherPathOrMethod_Answers404AndOrdersNothing(string method, string path)
    {
        Listen();

        Assert.Equal("HTTP/1.1 404 Not Found", Send(method, path, "1"));
        Assert.DoesNotContain("AtmStrategyCreate", Output);
    }

    [Theory]
    [InlineData(true, "7")]
    [InlineData(false, "1")]
    public void Listener_UnknownSignalOrLicenceNotValidated_Answers200AndOrdersNothing(bool licenceValidated, string body)
    {
        Listen(licenceValidated);

        // An unknown signal, or a licence not validated, still gets 200 but places no order.
        Assert.Equal("HTTP/1.1 200 OK", Send("POST", "/signal", body));
        Assert.DoesNotContain("AtmStrategyCreate", Output);
    }

    [Fact]
    public void Terminated_StopsTheListener()
    {
        Listen();
        strategy.SetState(State.Terminated);

        AssertRefused();
    }
}
