/*
 * Listens on the loopback interface for small HTTP POST requests whose body is a number, and turns
 * them into ATM strategy orders on the strategy's instrument. Once the strategy reaches realtime,
 * a license check runs in the background, and only if it succeeds is the TCP listener started.
 * AcceptLoop hands each connection to HandleClient, which parses the request by hand and then
 * moves the body onto the strategy thread with TriggerCustomEvent so that ProcessSignal can place
 * or close orders. ATM ids created there are kept so a close signal can close them all, and
 * StopServer ends the loop when the strategy terminates.
 */
#region Using declarations
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Windows;
using System.ComponentModel.DataAnnotations;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.SuperDom;
using NinjaTrader.Gui.Tools;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript;
using NinjaTrader.Core.FloatingPoint;
#endregion

namespace NinjaTrader.NinjaScript.Strategies
{
    public class ReplicadorATMFenmeTo : Strategy
    {
        private TcpListener listener;
        private CancellationTokenSource cts;
        /// <summary>
        /// Ids of ATM strategies opened by buy or sell signals. They are added and cleared only
        /// inside ProcessSignal, which runs through TriggerCustomEvent.
        /// </summary>
        private List<string> activeAtmIds = new List<string>();
        /// <summary>
        /// Grows by one per buy or sell, so order names built in the same tick still differ.
        /// </summary>
        private int orderCounter = 0;
        /// <summary>
        /// Set only from the license callbacks; while false, ProcessSignal ignores every signal.
        /// </summary>
        private bool licencaValidada = false;

        [NinjaScriptProperty]
        [Display(Name = "Email Licença", Description = "Email de login para validação", Order = 1, GroupName = "Licença")]
        public string EmailLicenca { get; set; } = "Email de Login do E.A.D";

        [NinjaScriptProperty]
        [Display(Name = "Port", Description = "Porta TCP para escutar", Order = 2, GroupName = "Configurações")]
        public int Port { get; set; } = 8025;

        /// <summary>
        /// Route segment of the URL; requests must target "/signal" or "/signal/" with the default
        /// value, compared without regard to case.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Path", Description = "Caminho HTTP", Order = 3, GroupName = "Configurações")]
        public string Path { get; set; } = "signal";

        protected override void OnStateChange()
        {
            if (State == State.SetDefaults)
            {
                Name = "MT5SignalListener";
                Calculate = Calculate.OnBarClose;
                EntriesPerDirection = 50;
                EntryHandling = EntryHandling.AllEntries;
            }
            else if (State == State.Realtime)
            {
                // Runs off the strategy thread so the HTTP call does not block the transition to
                // realtime; the server starts later, from inside this task's callback.
                Task.Run(async () => await ValidarLicencaAsync());
            }
            else if (State == State.Terminated)
            {
                // Stops accepting connections when the strategy is removed or disabled.
                StopServer();
            }
        }

        /// <summary>
        /// Polynomial string hash with base 31 that wraps modulo 2^32 in the default unchecked
        /// context. For "ab": 31*0+97 = 97, then 31*97+98 = 3105. An empty string gives 0.
        /// </summary>
        private uint MeuHashSimples(string texto)
        {
            uint result = 0;
            for (int i = 0; i < texto.Length; i++)
            {
                result = 31 * result + texto[i];
            }
            return result;
        }

        private async Task ValidarLicencaAsync()
        {
            try
            {
                // The machine identifier is derived from the user's application-data path, so it
                // stays the same for one Windows user and differs between profiles.
                string userDataDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\NinjaTrader 8\\";
                string uuid = MeuHashSimples(userDataDir).ToString();
                
                string url = $"https://www.license-server.example/?verificar_replicador_atm_ninja=1&email={Uri.EscapeDataString(EmailLicenca ?? "")}&token=YOUR_LICENSE_TOKEN&uuid={uuid}";

                using (HttpClient client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(10);
                    HttpResponseMessage response = await client.GetAsync(url);
                    string content = await response.Content.ReadAsStringAsync();

                    // Plain substring test on the raw response text, so only that exact JSON
                    // spelling, with no spaces, counts as a valid license.
                    bool ok = content.Contains("\"tem_replicador_atm_ninja\":true");

                    // Back on the strategy thread before touching state, printing, or starting the
                    // listener.
                    TriggerCustomEvent((o) => {
                        if (ok)
                        {
                            Print("Logado com sucesso - UUID: " + uuid);
                            licencaValidada = true;
                            StartServer();
                        }
                        else
                        {
                            Print("UUID bloqueado para este email - UUID: " + uuid);
                            licencaValidada = false;
                        }
                    }, null);
                }
            }
            catch (Exception)
            {
                // Any failure (timeout, network error, unreadable response) is treated the same as
                // a rejected license.
                TriggerCustomEvent((o) => {
                    string userDataDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\NinjaTrader 8\\";
                    string uuid = MeuHashSimples(userDataDir).ToString();
                    Print("UUID bloqueado para este email - UUID: " + uuid);
                    licencaValidada = false;
                }, null);
            }
        }

        private void StartServer()
        {
            try
            {
                cts = new CancellationTokenSource();
                // Bound to loopback only, so only processes on the same machine can send signals.
                // If the port is in use, Start throws and the error is printed instead.
                listener = new TcpListener(IPAddress.Loopback, Port);
                listener.Start();
                Task.Run(() => AcceptLoop(cts.Token));
            }
            catch (Exception ex)
            {
                Print("Erro ao iniciar o servidor na porta " + Port + ": " + ex.Message);
            }
        }

        private async Task AcceptLoop(CancellationToken token)
        {
            // Ends when StopServer cancels the token. Stopping the listener also makes a pending
            // accept throw, which leads to the break below.
            while (!token.IsCancellationRequested)
            {
                TcpClient client = null;
                try
                {
                    client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                    // Each client runs on its own task, so one slow sender does not hold up later
                    // connections.
                    _ = Task.Run(() => HandleClient(client, token), token);
                }
                catch
                {
                    // Accept errors that are not caused by cancellation are swallowed and the loop
                    // keeps accepting.
                    try { client?.Close(); } catch { }
                    if (token.IsCancellationRequested) break;
                }
            }
        }

        private async Task HandleClient(TcpClient client, CancellationToken token)
        {
            using (client)
            using (NetworkStream ns = client.GetStream())
            using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
            using (timeout.Token.Register(client.Close))
            {
                ns.ReadTimeout = 3000;
                ns.WriteTimeout = 3000;
                // The linked source cancels itself after 3 seconds, and the registration above
                // then closes the client, which stops any read that is still waiting. A request
                // must therefore finish within that time.
                timeout.CancelAfter(ns.ReadTimeout);

                string requestLine = await ReadLineAsync(ns, token).ConfigureAwait(false);
                // A connection that closes or sends a blank first line gets no reply.
                if (string.IsNullOrEmpty(requestLine)) return;

                string[] parts = requestLine.Split(' ');
                string method = parts.Length > 0 ? parts[0] : "";
                string urlPath = parts.Length > 1 ? parts[1] : "";

                int contentLength = 0;
                string line;
                // Reads header lines until the blank line that ends them. Only Content-Length is
                // kept, and a value that cannot be parsed leaves it at 0, so no body is read.
                while (!string.IsNullOrEmpty(line = await ReadLineAsync(ns, token).ConfigureAwait(false)))
                {
                    int idx = line.IndexOf(':');
                    if (idx > 0)
                    {
                        string key = line.Substring(0, idx).Trim();
                        string val = line.Substring(idx + 1).Trim();
                        if (key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                        {
                            int.TryParse(val, out contentLength);
                        }
                    }
                }

                string expectedPath1 = "/" + Path;
                string expectedPath2 = "/" + Path + "/";
                
                // Any other path, or any method other than POST, gets a 404 before the body is
                // read.
                if (!(string.Equals(urlPath, expectedPath1, StringComparison.OrdinalIgnoreCase) || 
                      string.Equals(urlPath, expectedPath2, StringComparison.OrdinalIgnoreCase)) || 
                    !"POST".Equals(method, StringComparison.OrdinalIgnoreCase))
                {
                    await WriteHttp(ns, 404, "Not Found", "").ConfigureAwait(false);
                    return;
                }

                string body = "";
                if (contentLength > 0)
                {
                    using (MemoryStream bodyStream = new MemoryStream())
                    {
                        byte[] chunk = new byte[4096];
                        int read = 0;
                        // Reads at most Content-Length bytes, in chunks of up to 4096. If the
                        // sender closes early, the shorter body is used as received.
                        while (read < contentLength)
                        {
                            int r = await ns.ReadAsync(chunk, 0, Math.Min(chunk.Length, contentLength - read)).ConfigureAwait(false);
                            if (r <= 0) break;
                            bodyStream.Write(chunk, 0, r);
                            read += r;
                        }
                        body = Encoding.UTF8.GetString(bodyStream.ToArray());
                    }
                }

                // Signal handling is queued onto the strategy thread, and the 200 reply below is
                // sent whatever the body contains or the license state.
                TriggerCustomEvent((o) => {
                    ProcessSignal(body);
                }, null);

                await WriteHttp(ns, 200, "OK", "OK").ConfigureAwait(false);
            }
        }

        private void ProcessSignal(string signal)
        {
            try
            {
                if (!licencaValidada) return;

                int valor;
                // The body is trimmed, so "1\r\n" counts as 1. Non-numeric bodies and numbers
                // other than 1, 2 or 3 do nothing.
                if (int.TryParse(signal.Trim(), out valor))
                {
                    if (valor == 1) 
                    {
                        orderCounter++;
                        // Example name: ticks 638000000000000000 and counter 3 give
                        // "MT5Signal_638000000000000000_3".
                        string currentOrderId = "MT5Signal_" + DateTime.Now.Ticks + "_" + orderCounter;
                        string atmId = Guid.NewGuid().ToString(); 
                        activeAtmIds.Add(atmId);

                        // Market buy under the ATM template named "HFT"; the id is recorded before
                        // the call so a later close signal can reach it.
                        AtmStrategyCreate(OrderAction.Buy, OrderType.Market, 0, 0, TimeInForce.Day, currentOrderId, "HFT", atmId, (atmCallbackErrorCode, atmCallbackId) => {
                        });
                        Print("Compra executada");
                    }
                    else if (valor == 2)
                    {
                        orderCounter++;
                        string currentOrderId = "MT5Signal_" + DateTime.Now.Ticks + "_" + orderCounter;
                        string atmId = Guid.NewGuid().ToString(); 
                        activeAtmIds.Add(atmId);

                        AtmStrategyCreate(OrderAction.Sell, OrderType.Market, 0, 0, TimeInForce.Day, currentOrderId, "HFT", atmId, (atmCallbackErrorCode, atmCallbackId) => {
                        });
                        Print("Venda executada");
                    }
                    else if (valor == 3)
                    {
                        // Iterates over a copy, so the list is not changed while it is being
                        // walked. A failure on one id is printed and the rest are still closed.
                        foreach (string atmId in activeAtmIds.ToArray())
                        {
                            try
                            {
                                AtmStrategyClose(atmId);
                            }
                            catch (Exception ex) { Print("Erro ao fechar a ATM " + atmId + ": " + ex.Message); }
                        }
                        activeAtmIds.Clear();

                        // Also flattens any position held by the strategy itself, beyond the ATM
                        // strategies.
                        if (Position.MarketPosition != MarketPosition.Flat)
                        {
                            if (Position.MarketPosition == MarketPosition.Long)
                                ExitLong();
                            else if (Position.MarketPosition == MarketPosition.Short)
                                ExitShort();
                        }

                        Print("Cancelando todas as ordens");
                    }
                }
            }
            catch (Exception ex)
            {
                Print("Erro ao processar o sinal: " + ex.Message);
            }
        }

        protected override void OnBarUpdate()
        {
        }

        /// <summary>
        /// Reads one byte at a time so nothing beyond the line end is consumed, which leaves the
        /// body in the stream for the body loop. Carriage returns are dropped, and reading stops at
        /// a line feed or end of stream; an empty result ends the header loop.
        /// </summary>
        private async Task<string> ReadLineAsync(NetworkStream ns, CancellationToken token)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                byte[] one = new byte[1];
                do
                {
                    int r = await ns.ReadAsync(one, 0, 1).ConfigureAwait(false);
                    if (r <= 0) break;

                    if (one[0] == '\n') break;
                    if (one[0] == '\r') continue;

                    ms.WriteByte(one[0]);
                }
                while (!token.IsCancellationRequested);
                return Encoding.ASCII.GetString(ms.ToArray());
            }
        }

        private async Task WriteHttp(NetworkStream ns, int code, string status, string body)
        {
            // Content-Length is counted in UTF-8 bytes, not characters, and Connection: close
            // tells the client that each request uses its own connection.
            byte[] bytesBody = Encoding.UTF8.GetBytes(body ?? "");
            string head =
                $"HTTP/1.1 {code} {status}\r\n" +
                "Content-Type: text/plain\r\n" +
                "Connection: close\r\n" +
                $"Content-Length: {bytesBody.Length}\r\n\r\n";

            byte[] headBytes = Encoding.ASCII.GetBytes(head);
            await ns.WriteAsync(headBytes, 0, headBytes.Length).ConfigureAwait(false);
            if (bytesBody.Length > 0)
                await ns.WriteAsync(bytesBody, 0, bytesBody.Length).ConfigureAwait(false);
        }

        private void StopServer()
        {
            // Cancellation first, so that when stopping the listener makes the pending accept
            // throw, the loop sees the request and exits. Each step is guarded because either
            // object may not exist if the license check failed.
            try { cts?.Cancel(); } catch { }
            try { listener?.Stop(); } catch { }
        }
    }
}
