/*
 * Exercises the bridge end to end over real loopback sockets. Each test builds or saves a
 * BridgeConfig, starts a BridgeServer or the TrayContext on a free port, and sends a hand-built
 * HTTP/1.1 request through Send. It then reads the raw response until the server closes the
 * connection. Printing tests stand up a Printer listener that plays the device and compare the
 * exact bytes it received. Private fields of the tray and settings form are read by reflection by
 * name, so renaming those fields breaks these tests. Parallel runs are off, since the tests share
 * the saved config, the file at Log.FilePath and the fixed queue port.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxdaNor.Tests
{
    // Run by the README's test command: HOME is a temp folder, and the raw CUPS queue
    // QBillzTest sends to socket://127.0.0.1:9199, where a test's listener is the printer.
    public class BridgeTests
    {
        private const string Queue = "QBillzTest";
        /// <summary>
        /// Unlike every other port here this one is fixed, so only one Printer can hold it at a
        /// time; that is another reason the tests run one by one.
        /// </summary>
        private const int QueuePort = 9199;

        [Fact]
        public void StartListensAndShowsTrayWithSettingsOnFirstRun()
        {
            // No PrinterName is set, and this test expects the settings form to open on start.
            // ExitHidesTrayAndStopsServer saves a PrinterName and expects _form to stay null.
            BridgeConfig cfg = new BridgeConfig { Port = FreePort() };
            cfg.Save();
            TrayContext tray = new TrayContext();
            Assert.Contains("\"ok\":true", Request(cfg.Port, "GET /health"));
            NotifyIcon icon = Field<NotifyIcon>(tray, "_tray");
            Assert.True(icon.Visible);
            // The empty-text entry sits between Open Log and Exit; the menu order and texts are
            // checked exactly, and Click finds items by these same texts.
            Assert.Equal(new[] { "Open Settings", "Test Print", "Open Log", "", "Exit" }, icon.ContextMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text));
            Assert.True(Field<SettingsForm>(tray, "_form").Visible);
            // Exit is clicked at the end so the listener and tray icon are released before the
            // next test runs.
            Click(tray, "Exit");
        }

        [Fact]
        public void ExitHidesTrayAndStopsServer()
        {
            BridgeConfig cfg = new BridgeConfig { Port = FreePort(), PrinterName = Queue };
            cfg.Save();
            TrayContext tray = new TrayContext();
            Assert.Null(Field<SettingsForm>(tray, "_form"));
            Click(tray, "Exit");
            Assert.False(Field<NotifyIcon>(tray, "_tray").Visible);
            // After Exit nothing listens on the port, so the TcpClient connect inside Send fails
            // with SocketException.
            Assert.Throws<SocketException>(() => Request(cfg.Port, "GET /health"));
        }

        [Fact]
        public void TrayTestPrintFailureIsLogged()
        {
            // Network mode with no PrinterIp makes the tray test print fail. The failure shows up
            // only in the log, which is polled for up to 5000 ms rather than read once.
            BridgeConfig cfg = new BridgeConfig { Port = FreePort(), PrinterMode = "network" };
            cfg.Save();
            TrayContext tray = new TrayContext();
            Click(tray, "Test Print");
            Assert.True(SpinWait.SpinUntil(() => File.ReadAllText(Log.FilePath).Contains("tray test print failed: No network printer IP configured."), 5000));
            Click(tray, "Exit");
        }

        [Fact]
        public void HealthDescribesPrinters()
        {
            BridgeConfig cfg = new BridgeConfig { PrinterName = Queue, Cols = "48" };
            // With the label printer disabled, labelPrinter and labelBrand are JSON null; mode
            // falls back to windows and cols stays the string given.
            Assert.Equal("{\"ok\":true,\"service\":\"ixdanor\",\"version\":\"2.0.0\",\"printer\":\"QBillzTest\",\"mode\":\"windows\",\"cols\":\"48\",\"labelPrinter\":null,\"labelBrand\":null}",
                Body(Serve(cfg, "GET /health")));
            cfg.LabelPrinterEnabled = true;
            cfg.LabelPrinterMode = "network";
            cfg.LabelPrinterIp = "127.0.0.1";
            // Only the IP is set here, so the description carries port 9100 and the brand TSC,
            // both coming from BridgeConfig's own values.
            Assert.EndsWith("\"labelPrinter\":\"127.0.0.1:9100 (raw TCP)\",\"labelBrand\":\"TSC\"}", Serve(cfg, "GET /health"));
        }

        [Fact]
        public void PrintersListsTheSpoolersQueues()
        {
            // A default config still lists every installed spooler queue, and the test queue must
            // be among them.
            Assert.Contains("\"" + Queue + "\"", Serve(new BridgeConfig(), "GET /printers"));
        }

        [Fact]
        public void PrintJoinsJobsOnNetworkPrinterAndLogs()
        {
            using (Printer printer = new Printer())
            {
                BridgeConfig cfg = new BridgeConfig { PrinterMode = "network", PrinterIp = "127.0.0.1", PrinterPort = printer.Port };
                // Two jobs, "AB" and "CD", arrive at the printer as one connection carrying
                // "ABCD", which is the 4 bytes the log line reports.
                Assert.StartsWith("HTTP/1.1 200", Serve(cfg, "POST /print", Jobs("invoice_no", "INV-77", "AB", "CD")));
                Assert.Equal("ABCD", Encoding.ASCII.GetString(printer.Received()));
            }
            // The log is checked after the Printer is disposed; the entry names the invoice_no
            // value and the byte count.
            Assert.Contains("printed invoice INV-77 (4 bytes) -> 127.0.0.1:", File.ReadAllText(Log.FilePath));
        }

        [Fact]
        public void PrintReachesWindowsPrinterThroughSpooler()
        {
            // This listener plays the device behind the spooler queue, so bytes only arrive if
            // they went through the spooler.
            using (Printer printer = new Printer(QueuePort))
            {
                Assert.StartsWith("HTTP/1.1 200", Serve(new BridgeConfig { PrinterName = Queue }, "POST /print", Jobs("invoice_no", "1", "RECEIPT")));
                Assert.Equal("RECEIPT", Encoding.ASCII.GetString(printer.Received()));
            }
        }

        [Fact]
        public void DrawerKickFollowsReceiptsButNeverLabels()
        {
            using (Printer printer = new Printer())
            {
                // Receipt and label printer point at the same listener, so each Received call
                // takes the next connection in order: first the receipt, then the label.
                BridgeConfig cfg = new BridgeConfig
                {
                    PrinterMode = "network", PrinterIp = "127.0.0.1", PrinterPort = printer.Port, OpenDrawer = true,
                    LabelPrinterEnabled = true, LabelPrinterMode = "network", LabelPrinterIp = "127.0.0.1", LabelPrinterPort = printer.Port
                };
                Serve(cfg, "POST /print", Jobs("invoice_no", "1", "R"));
                // With OpenDrawer set, the receipt bytes are followed by PrintService.DrawerPulse
                // on the same connection. The label below gets no pulse.
                Assert.Equal(new byte[] { (byte)'R' }.Concat(PrintService.DrawerPulse), printer.Received());
                Assert.StartsWith("HTTP/1.1 200", Serve(cfg, "POST /print-label", Jobs("sku", "SKU-9", "L")));
                Assert.Equal("L", Encoding.ASCII.GetString(printer.Received()));
            }
            Assert.Contains("printed label SKU-9 (1 bytes)", File.ReadAllText(Log.FilePath));
        }

        [Fact]
        public void PrintFailuresAnswerWithTheirError()
        {
            Assert.Equal("HTTP/1.1 400 Bad Request", Status(Serve(new BridgeConfig(), "POST /print", "{\"jobs\":[]}")));
            Assert.EndsWith("{\"ok\":false,\"error\":\"No network printer IP configured.\"}", Serve(new BridgeConfig { PrinterMode = "network" }, "POST /test"));
            string missing = Serve(new BridgeConfig { PrinterName = "NoSuchQueue" }, "POST /print", Jobs("invoice_no", "1", "X"));
            Assert.Equal("HTTP/1.1 500 Error", Status(missing));
            Assert.EndsWith("{\"ok\":false,\"error\":\"Could not open printer \\u0027NoSuchQueue\\u0027.\"}", missing);
        }

        [Fact]
        public void LabelRoutesRefuseWhenNoLabelPrinter()
        {
            // A default config has the label printer disabled, so both label routes refuse with
            // the same error body.
            foreach (string route in new[] { "POST /print-label", "POST /test-label" })
                Assert.EndsWith("{\"ok\":false,\"error\":\"no label printer configured on this PC\"}", Serve(new BridgeConfig(), route, Jobs("sku", "1", "L")));
        }

        [Fact]
        public void TestReceiptUsesConfiguredWidth()
        {
            using (Printer printer = new Printer())
            {
                // Cols "32" drives the test receipt's layout: it starts with the ESC @ reset and
                // has a rule of exactly 32 dashes.
                Serve(new BridgeConfig { PrinterMode = "network", PrinterIp = "127.0.0.1", PrinterPort = printer.Port, Cols = "32" }, "POST /test");
                string receipt = Encoding.ASCII.GetString(printer.Received());
                Assert.StartsWith("\x1B@", receipt);
                Assert.Contains("\n" + new string('-', 32) + "\n", receipt);
                Assert.Contains("Width   : 32 chars/line (32)\n", receipt);
            }
        }

        [Fact]
        public void TestLabelFollowsLanguage()
        {
            using (Printer printer = new Printer())
            {
                BridgeConfig cfg = new BridgeConfig { LabelPrinterEnabled = true, LabelPrinterMode = "network", LabelPrinterIp = "127.0.0.1", LabelPrinterPort = printer.Port };
                // Each pair is a language setting and the text its test label must start with. The
                // lowercase "zpl" still yields ^XA, so the language match ignores case.
                foreach (string[] language in new[] { new[] { "TSPL", "SIZE 100 mm" }, new[] { "zpl", "^XA" }, new[] { "EZPL", "^Q75,3" } })
                {
                    cfg.LabelLanguage = language[0];
                    Serve(cfg, "POST /test-label");
                    Assert.StartsWith(language[1], Encoding.ASCII.GetString(printer.Received()));
                }
            }
        }

        [Fact]
        public void PreflightAnswersAllowedOriginsAndUnknownPathsAre404()
        {
            // The collection initializer adds to the AllowedOrigins list the config already holds.
            BridgeConfig cfg = new BridgeConfig { AllowedOrigins = { "https://till.example" } };
            // A preflight from an allowed origin that asks for private network access gets 204,
            // its origin echoed back and the private network allowance. The default config without
            // those headers gets no Private-Network header.
            string preflight = Serve(cfg, "OPTIONS /print", null, "Origin: https://till.example\r\nAccess-Control-Request-Private-Network: true\r\n");
            Assert.Equal("HTTP/1.1 204 No Content", Status(preflight));
            Assert.Contains("Access-Control-Allow-Origin: https://till.example\r\n", preflight);
            Assert.Contains("Access-Control-Allow-Private-Network: true\r\n", preflight);
            Assert.DoesNotContain("Private-Network", Serve(new BridgeConfig(), "OPTIONS /print"));
            Assert.Equal("HTTP/1.1 404 Not Found", Status(Serve(new BridgeConfig(), "GET /nowhere")));
            // A foreign origin gets 403 on the preflight and on plain routes alike, and never an
            // Access-Control-Allow-Origin header.
            foreach (string request in new[] { "OPTIONS /print", "GET /printers", "POST /test" })
            {
                string foreign = Serve(cfg, request, null, "Origin: https://other.example\r\n");
                Assert.Equal("HTTP/1.1 403 Forbidden", Status(foreign));
                Assert.DoesNotContain("Access-Control-Allow-Origin", foreign);
            }
        }

        [Fact]
        public void TlsHandshakeIsDroppedAndLogged()
        {
            BridgeConfig cfg = new BridgeConfig();
            BridgeServer server = Start(cfg);
            // These bytes open a TLS handshake record. The server closes without answering, so
            // ReadToEnd returns an empty string.
            Assert.Equal("", Send(cfg.Port, new byte[] { 0x16, 0x03, 0x01 }));
            Assert.True(SpinWait.SpinUntil(() => File.ReadAllText(Log.FilePath).Contains("rejected connection: received a TLS/HTTPS handshake"), 5000));
            server.Stop();
        }

        [Fact]
        public void SettingsSaveWritesConfigAndMovesServer()
        {
            BridgeConfig cfg = new BridgeConfig { Port = FreePort() };
            // The server reads the config through this delegate, so it sees the same object the
            // form edits in place.
            BridgeServer server = new BridgeServer(() => cfg);
            server.Start();
            SettingsForm form = new SettingsForm(cfg, server);
            form.Show();
            int newPort = FreePort();
            Field<ComboBox>(form, "_mode").Text = "network";
            Field<TextBox>(form, "_ip").Text = "127.0.0.1";
            Field<CheckBox>(form, "_labelEnabled").Checked = true;
            Field<ComboBox>(form, "_labelLanguage").Text = "ZPL";
            Field<NumericUpDown>(form, "_port").Value = newPort;
            Field<TextBox>(form, "_origins").Text = "https://till.example  http://localhost:3000";
            Field<CheckBox>(form, "_autostart").Checked = true;
            // The Save button is the only Button among the table's controls.
            form.Controls[0].Controls.OfType<Button>().Single().PerformClick();
            BridgeConfig saved = BridgeConfig.Load();
            // The values are read back from disk by Load, which proves Save wrote them and did not
            // just change the object in memory.
            Assert.Equal(new object[] { "network", "127.0.0.1", true, "ZPL", newPort }, new object[] { saved.PrinterMode, saved.PrinterIp, saved.LabelPrinterEnabled, saved.LabelLanguage, saved.Port });
            Assert.Equal(new[] { "https://till.example", "http://localhost:3000" }, saved.AllowedOrigins);
            // The restarted server accepts on the window's thread, as under the tray's message loop.
            Task<string> health = Task.Run(() => Request(newPort, "GET /health"));
            while (!health.IsCompleted) Application.DoEvents();
            // Seeing network mode proves the server on the new port serves the saved settings.
            Assert.Contains("\"mode\":\"network\"", health.Result);
            Assert.True(Autostart.IsEnabled());
            Assert.Contains("listening on http://127.0.0.1:" + newPort, Field<Label>(form, "_hero").Text);
            server.Stop();
            form.Close();
            // Autostart is switched off again, so later runs start from the same state.
            Autostart.SetEnabled(false);
        }

        [Fact]
        public void LogRestartsPastOneMegabyte()
        {
            Log.Write("first");
            // This pushes the file past 1,000,000 bytes, so the next Write starts the log over.
            // Only the new line is left, well under 100 bytes.
            File.AppendAllText(Log.FilePath, new string('x', 1000001));
            Log.Write("after restart");
            Assert.EndsWith("  after restart" + Environment.NewLine, File.ReadAllText(Log.FilePath));
            Assert.True(new FileInfo(Log.FilePath).Length < 100);
        }

        private static string Jobs(string key, string value, params string[] jobs)
        {
            // Builds a print request body with base64 job data. For example, Jobs("invoice_no",
            // "INV-77", "AB", "CD") gives
            // {"invoice_no":"INV-77","jobs":[{"data":"QUI="},{"data":"Q0Q="}]}.
            return "{\"" + key + "\":\"" + value + "\",\"jobs\":[" + string.Join(",", jobs.Select(j => "{\"data\":\"" + Convert.ToBase64String(Encoding.ASCII.GetBytes(j)) + "\"}")) + "]}";
        }

        private static string Serve(BridgeConfig cfg, string requestLine, string body = null, string headers = "")
        {
            // Each call gets a fresh server on a new free port, and finally stops it even when the
            // request throws.
            BridgeServer server = Start(cfg);
            try { return Request(cfg.Port, requestLine, body, headers); }
            finally { server.Stop(); }
        }

        private static BridgeServer Start(BridgeConfig cfg)
        {
            // The caller's Port is overwritten here, so any port set in the config before this
            // call is ignored.
            cfg.Port = FreePort();
            BridgeServer server = new BridgeServer(() => cfg);
            server.Start();
            // If the server failed to start, its LastError becomes the assertion message.
            Assert.True(server.Running, server.LastError);
            return server;
        }

        private static string Request(int port, string requestLine, string body = null, string headers = "")
        {
            body = body ?? "";
            // Content-Length counts UTF-8 bytes, not characters. No Connection header is sent, and
            // the response is read until the server closes.
            return Send(port, Encoding.UTF8.GetBytes(requestLine + " HTTP/1.1\r\nHost: 127.0.0.1\r\n" + headers + "Content-Length: " + Encoding.UTF8.GetByteCount(body) + "\r\n\r\n" + body));
        }

        private static string Send(int port, byte[] bytes)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", port))
            using (NetworkStream stream = client.GetStream())
            {
                stream.Write(bytes, 0, bytes.Length);
                // ReadToEnd returns only once the server closes the connection, so a server that
                // keeps it open stalls the test.
                return new StreamReader(stream).ReadToEnd();
            }
        }

        /// <summary>
        /// Throws when the response has no CRLF, for example an empty one, because IndexOf returns
        /// -1.
        /// </summary>
        private static string Status(string response) { return response.Substring(0, response.IndexOf("\r\n")); }

        private static string Body(string response) { return response.Substring(response.IndexOf("\r\n\r\n") + 4); }

        private static int FreePort()
        {
            // Port 0 lets the OS pick a free port. It is released at once, so another process
            // could take it before the test binds it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static T Field<T>(object owner, string name)
        {
            // If no instance field has this name, GetField returns null and the call throws
            // NullReferenceException.
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        private static void Click(TrayContext tray, string item)
        {
            // Single throws if no menu item, or more than one, has this text.
            Field<NotifyIcon>(tray, "_tray").ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == item).PerformClick();
        }

        // A raw TCP printer: each document is one connection, read to its end.
        private sealed class Printer : IDisposable
        {
            private readonly TcpListener _listener;

            /// <summary>
            /// The default port 0 binds any free port; Port reports which one.
            /// </summary>
            public Printer(int port = 0)
            {
                _listener = new TcpListener(IPAddress.Loopback, port);
                _listener.Start();
            }

            public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

            public byte[] Received()
            {
                // Waits up to 30 s for one connection, then reads until the sender closes.
                // ReceiveTimeout bounds a sender that stalls mid-document.
                Task<TcpClient> accept = _listener.AcceptTcpClientAsync();
                Assert.True(accept.Wait(30000), "nothing reached the printer");
                using (TcpClient client = accept.Result)
                using (MemoryStream all = new MemoryStream())
                {
                    client.ReceiveTimeout = 30000;
                    client.GetStream().CopyTo(all);
                    return all.ToArray();
                }
            }

            public void Dispose() { _listener.Stop(); }
        }
    }
}
