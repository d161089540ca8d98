/*
 * Runs a loopback-only HTTP service, controlled from a tray application, that lets a web page send
 * raw print jobs to a receipt printer and to an optional label printer. BridgeServer accepts
 * connections and HttpRequest.Parse reads one request from each. Route then checks the Origin
 * header against the configured list and hands the job bytes to PrintService, and HttpResponse
 * writes a single reply before the connection closes. PrintService delivers bytes either over raw
 * TCP or through RawPrinterHelper by printer name. TrayContext loads one BridgeConfig and shares
 * that same instance with the server through a delegate, so request handling always reads the
 * current settings; Log appends to a file in the same per-user folder as the config.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace IxdaNor
{
    /// <summary>
    /// Owns the loopback listener and its accept loop; Running and LastError report the outcome of
    /// the last Start or Stop, and StateChanged fires when they change.
    /// </summary>
    public class BridgeServer
    {
        /// <summary>
        /// A delegate rather than a snapshot: Route calls it on every request, so changes to the
        /// shared config object take effect without a restart. Port is only read in Start, so a new
        /// port needs Start to be called again.
        /// </summary>
        private readonly Func<BridgeConfig> _config;
        private TcpListener _listener;
        private CancellationTokenSource _cts;

        public bool Running { get; private set; }
        public string LastError { get; private set; }
        public event Action StateChanged;

        public BridgeServer(Func<BridgeConfig> config) { _config = config; }

        public void Start()
        {
            // Tears down any previous listener first, so calling Start again rebinds, for example
            // after the port changes.
            Stop();
            try
            {
                _cts = new CancellationTokenSource();
                // Binding to IPAddress.Loopback means only processes on this PC can connect. If
                // the port is already in use, Start throws here and the catch records the message.
                _listener = new TcpListener(IPAddress.Loopback, _config().Port);
                _listener.Start();
                Running = true;
                LastError = null;
                // Not awaited: the loop keeps running in the background, and Start returns once
                // the listener is bound.
                AcceptLoop(_listener, _cts.Token);
                Log.Write("listening on 127.0.0.1:" + _config().Port);
            }
            catch (Exception ex)
            {
                Running = false;
                LastError = ex.Message;
                Log.Write("server start failed: " + ex.Message);
            }
            // Raised after both success and failure so the UI can show either Running or
            // LastError.
            StateChanged?.Invoke();
        }

        public void Stop()
        {
            // Cancelling stops the loop from accepting again. Stopping the listener makes a
            // pending AcceptTcpClientAsync throw, which the loop's catch turns into a break.
            try { _cts?.Cancel(); } catch { }
            try { _listener?.Stop(); } catch { }
            _listener = null;
            // StateChanged is raised only on a real Running-to-stopped transition, so calling Stop
            // on an idle server is silent.
            if (Running) { Running = false; StateChanged?.Invoke(); }
        }

        /// <summary>
        /// Accepts connections until cancelled or until the listener is stopped; any accept failure
        /// ends the loop rather than retrying.
        /// </summary>
        private async Task AcceptLoop(TcpListener listener, CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); }
                catch { break; }
                // Each connection runs on the thread pool, so a slow client does not block new
                // accepts and several requests can print concurrently.
                _ = Task.Run(() => HandleClient(client), ct);
            }
        }

        /// <summary>
        /// Handles exactly one request per connection. Any failure is logged and the connection is
        /// closed; no error response is sent from here.
        /// </summary>
        private void HandleClient(TcpClient client)
        {
            try
            {
                using (client)
                {
                    // Ten-second read and write timeouts keep a client that stalls mid-request
                    // from holding a thread indefinitely.
                    client.ReceiveTimeout = 10000;
                    client.SendTimeout = 10000;
                    using (NetworkStream stream = client.GetStream())
                    {
                        HttpRequest req = HttpRequest.Parse(stream);
                        // A null result means the client closed early, sent an unusable request
                        // line, or sent a body that was too large; the connection is dropped
                        // without a reply.
                        if (req == null) return;
                        HttpResponse resp = Route(req);
                        resp.WriteTo(stream, req);
                    }
                }
            }
            catch (NotHttpException nh) { Log.Write("rejected connection: " + nh.Message); }
            catch (Exception ex) { Log.Write("request error: " + ex.Message); }
        }

        /// <summary>
        /// Only requests that carry an Origin header are filtered. A request without one skips the
        /// allow-list check, and its responses get no Access-Control-Allow-Origin header.
        /// </summary>
        private HttpResponse Route(HttpRequest req)
        {
            BridgeConfig cfg = _config();
            if (req.Origin != null && !cfg.AllowedOrigins.Contains(req.Origin))
                return HttpResponse.Json(403, new { ok = false, error = "origin not allowed: " + req.Origin }, null);
            // Preflight is answered after the origin check, so a disallowed origin gets a 403
            // instead of CORS approval.
            if (req.Method == "OPTIONS")
                return HttpResponse.Preflight(req.Origin ?? "*");

            string origin = req.Origin;
            try
            {
                // Matching uses method plus query-free path. For example, "POST /print" matches,
                // but "POST /Print" or "GET /print" fall to 404.
                string key = req.Method + " " + req.Path;
                switch (key)
                {
                    case "GET /health":
                        return HttpResponse.Json(200, new
                        {
                            ok = true, service = "ixdanor", version = "2.0.0",
                            printer = cfg.PrinterDescription(), mode = cfg.PrinterMode, cols = cfg.Cols,
                            labelPrinter = cfg.LabelPrinterEnabled ? cfg.LabelPrinterDescription() : null,
                            labelBrand = cfg.LabelPrinterEnabled ? cfg.LabelBrand : null
                        }, origin);
                    case "GET /printers":
                        return HttpResponse.Json(200, new { ok = true, printers = PrintService.InstalledPrinters() }, origin);
                    case "POST /print":
                        // Invalid JSON or invalid base64 throws here and becomes a 500 in the
                        // catch below, carrying the parser's message.
                        byte[] job = ReadJobBytes(req.Body);
                        if (job.Length == 0) return HttpResponse.Json(400, new { ok = false, error = "empty print job" }, origin);
                        // Send may append the drawer pulse; the length logged below is the payload
                        // before any such addition.
                        PrintService.Send(cfg, job);
                        // The invoice number is read only for the log line, and a missing one is
                        // shown as "?".
                        string inv = TryGetString(req.Body, "invoice_no") ?? "?";
                        Log.Write("printed invoice " + inv + " (" + job.Length + " bytes) -> " + cfg.PrinterDescription());
                        return HttpResponse.Json(200, new { ok = true }, origin);
                    case "POST /print-label":
                        // Label routes refuse early when the label target is disabled, so
                        // SendLabel is only reached with LabelPrinterEnabled set.
                        if (!cfg.LabelPrinterEnabled)
                            return HttpResponse.Json(400, new { ok = false, error = "no label printer configured on this PC" }, origin);
                        byte[] lbl = ReadJobBytes(req.Body);
                        if (lbl.Length == 0) return HttpResponse.Json(400, new { ok = false, error = "empty print job" }, origin);
                        PrintService.SendLabel(cfg, lbl);
                        string sku = TryGetString(req.Body, "sku") ?? "?";
                        Log.Write("printed label " + sku + " (" + lbl.Length + " bytes) -> " + cfg.LabelPrinterDescription());
                        return HttpResponse.Json(200, new { ok = true }, origin);
                    case "POST /test":
                        PrintService.Send(cfg, PrintService.TestReceipt(cfg));
                        Log.Write("test receipt -> " + cfg.PrinterDescription());
                        return HttpResponse.Json(200, new { ok = true }, origin);
                    case "POST /test-label":
                        if (!cfg.LabelPrinterEnabled)
                            return HttpResponse.Json(400, new { ok = false, error = "no label printer configured on this PC" }, origin);
                        PrintService.SendLabel(cfg, PrintService.TestLabel(cfg));
                        Log.Write("test label -> " + cfg.LabelPrinterDescription());
                        return HttpResponse.Json(200, new { ok = true }, origin);
                    default:
                        return HttpResponse.Json(404, new { ok = false, error = "not found" }, origin);
                }
            }
            catch (Exception ex)
            {
                // Every printer failure in any route ends here. The exception message goes back to
                // the page as the error field with status 500.
                Log.Write("print failed: " + ex.Message);
                return HttpResponse.Json(500, new { ok = false, error = ex.Message }, origin);
            }
        }

        // Body shape: { jobs: [{ data: base64 }] }
        private static byte[] ReadJobBytes(string body)
        {
            // A null body is treated as an empty object, which yields zero bytes and the 400
            // "empty print job" reply.
            JsonElement root = JsonDocument.Parse(body ?? "{}").RootElement;
            List<byte> all = new List<byte>();
            // The decoded data of all jobs is concatenated in array order into one payload. For
            // example, two jobs of 100 and 20 bytes produce one 120-byte send. Entries without a
            // string data field are skipped.
            if (root.TryGetProperty("jobs", out JsonElement jobs) && jobs.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement j in jobs.EnumerateArray())
                {
                    if (j.TryGetProperty("data", out JsonElement d) && d.ValueKind == JsonValueKind.String)
                        all.AddRange(Convert.FromBase64String(d.GetString() ?? ""));
                }
            }
            return all.ToArray();
        }

        /// <summary>
        /// Unlike ReadJobBytes, this never throws. Malformed JSON, a missing property, or a
        /// non-string value that makes GetString throw all give null.
        /// </summary>
        private static string TryGetString(string body, string prop)
        {
            try
            {
                JsonElement root = JsonDocument.Parse(body ?? "{}").RootElement;
                return root.TryGetProperty(prop, out JsonElement v) ? v.GetString() : null;
            }
            catch { return null; }
        }
    }

    // Thrown when an inbound connection doesn't look like HTTP - typically a
    // TLS ClientHello because the page called https:// instead of http://loopback.
    internal class NotHttpException : Exception
    {
        public NotHttpException(string message) : base(message) { }
    }

    /// <summary>
    /// A minimal request model: method, query-free path, case-insensitive headers, and the body
    /// decoded as UTF-8.
    /// </summary>
    internal class HttpRequest
    {
        public string Method = "";
        public string Path = "";
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string Body;
        /// <summary>
        /// Header lookup is case-insensitive, so "origin:" and "Origin:" are treated the same.
        /// </summary>
        public string Origin { get { return Headers.TryGetValue("Origin", out string o) ? o : null; } }

        /// <summary>
        /// Reads the header one byte at a time so it stops exactly at the blank line, leaving the
        /// body bytes unread in the stream for the Content-Length loop.
        /// </summary>
        public static HttpRequest Parse(NetworkStream stream)
        {
            List<byte> headBytes = new List<byte>(4096);
            byte[] one = new byte[1];
            // Caps the header at 32768 bytes. If no blank line has arrived by then, parsing
            // continues with whatever was read.
            while (headBytes.Count < 32768)
            {
                if (stream.Read(one, 0, 1) == 0) return null;
                // Only the first byte is checked. HTTP methods begin with an uppercase letter,
                // while a TLS handshake record starts with 0x16, which is why that byte gets its
                // own message.
                if (headBytes.Count == 0 && !LooksLikeHttpStart(one[0]))
                    throw new NotHttpException(one[0] == 0x16
                        ? "received a TLS/HTTPS handshake instead of plain HTTP - check the site is calling http://127.0.0.1, not https://"
                        : "received non-HTTP byte 0x" + one[0].ToString("X2") + " as the first byte of the request");
                headBytes.Add(one[0]);
                int n = headBytes.Count;
                // Stops on the CR LF CR LF sequence, which is the blank line that ends the HTTP
                // header.
                if (n >= 4 && headBytes[n - 4] == 13 && headBytes[n - 3] == 10 && headBytes[n - 2] == 13 && headBytes[n - 1] == 10) break;
            }
            string head = Encoding.ASCII.GetString(headBytes.ToArray());
            string[] lines = head.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 0) return null;

            string[] first = lines[0].Split(' ');
            // A request line with fewer than two space-separated parts has no path, so the request
            // is dropped.
            if (first.Length < 2) return null;
            HttpRequest req = new HttpRequest
            {
                Method = first[0].ToUpperInvariant(),
                Path = first[1].Split('?')[0]
            };
            foreach (string line in lines.Skip(1))
            {
                int i = line.IndexOf(':');
                // Lines with no colon, or starting with one, are ignored. A repeated header keeps
                // its last value.
                if (i > 0) req.Headers[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
            }
            // Missing, non-numeric, zero or negative Content-Length leaves Body null, which Route
            // treats as "{}".
            if (req.Headers.TryGetValue("Content-Length", out string clStr) && int.TryParse(clStr, out int cl) && cl > 0)
            {
                // Bodies over 5,000,000 bytes are refused by returning null, which closes the
                // connection without reading them.
                if (cl > 5000000) return null;
                byte[] data = new byte[cl];
                int read = 0;
                // A single Read may return fewer bytes than asked, so this loops until all cl
                // bytes arrive; an early close yields null.
                while (read < cl)
                {
                    int n = stream.Read(data, read, cl - read);
                    if (n == 0) return null;
                    read += n;
                }
                req.Body = Encoding.UTF8.GetString(data);
            }
            return req;
        }

        private static bool LooksLikeHttpStart(byte b) { return b >= 'A' && b <= 'Z'; }
    }

    /// <summary>
    /// One response, always sent with Connection: close, matching the one-request-per-connection
    /// handling.
    /// </summary>
    internal class HttpResponse
    {
        public int Status;
        public string ContentType = "application/json";
        public string Body = "";
        public string CorsOrigin;
        public bool IsPreflight;

        public static HttpResponse Json(int status, object payload, string corsOrigin)
        {
            return new HttpResponse { Status = status, Body = JsonSerializer.Serialize(payload), CorsOrigin = corsOrigin };
        }

        public static HttpResponse Preflight(string origin)
        {
            return new HttpResponse { Status = 204, CorsOrigin = origin, IsPreflight = true };
        }

        public void WriteTo(NetworkStream stream, HttpRequest req)
        {
            string statusText;
            // Status 500 and any other unmapped code are written with the reason text "Error".
            switch (Status)
            {
                case 200: statusText = "OK"; break;
                case 204: statusText = "No Content"; break;
                case 400: statusText = "Bad Request"; break;
                case 403: statusText = "Forbidden"; break;
                case 404: statusText = "Not Found"; break;
                default: statusText = "Error"; break;
            }
            StringBuilder sb = new StringBuilder();
            sb.Append("HTTP/1.1 ").Append(Status).Append(" ").Append(statusText).Append("\r\n");
            sb.Append("Connection: close\r\n");
            // The allowed origin is echoed back instead of sent as a wildcard, and Vary: Origin
            // stops caches from reusing a reply across origins.
            if (CorsOrigin != null)
            {
                sb.Append("Access-Control-Allow-Origin: ").Append(CorsOrigin).Append("\r\n");
                sb.Append("Vary: Origin\r\n");
            }
            if (IsPreflight)
            {
                sb.Append("Access-Control-Allow-Methods: GET, POST, OPTIONS\r\n");
                sb.Append("Access-Control-Allow-Headers: Content-Type\r\n");
                sb.Append("Access-Control-Max-Age: 600\r\n");
                // Answers the browser's private-network preflight only when the page asks for it,
                // letting a public site reach this loopback address.
                if (req.Headers.ContainsKey("Access-Control-Request-Private-Network"))
                    sb.Append("Access-Control-Allow-Private-Network: true\r\n");
            }
            // Content-Length must count encoded bytes, not characters. For example, a body of "é"
            // is one char but two UTF-8 bytes.
            byte[] bodyBytes = Encoding.UTF8.GetBytes(Body);
            // A preflight has an empty body, so it gets only Content-Length: 0 and no
            // Content-Type.
            if (!IsPreflight) sb.Append("Content-Type: ").Append(ContentType).Append("\r\n");
            sb.Append("Content-Length: ").Append(bodyBytes.Length).Append("\r\n\r\n");
            byte[] head = Encoding.ASCII.GetBytes(sb.ToString());
            stream.Write(head, 0, head.Length);
            if (bodyBytes.Length > 0) stream.Write(bodyBytes, 0, bodyBytes.Length);
            stream.Flush();
        }
    }


    /// <summary>
    /// Settings persisted as JSON; any property missing from the file keeps the default shown here.
    /// </summary>
    public class BridgeConfig
    {
        /// <summary>
        /// Only the exact value "network" selects raw TCP. Any other value is handled as a Windows
        /// printer.
        /// </summary>
        public string PrinterMode { get; set; } = "windows";
        public string PrinterName { get; set; } = "";
        public string PrinterIp { get; set; } = "";
        public int PrinterPort { get; set; } = 9100;
        public string Cols { get; set; } = "auto"; // "auto"/"32"/"42"/"48"
        public bool OpenDrawer { get; set; }

        // Optional second, label-only printer target. Disabled by default.
        public bool LabelPrinterEnabled { get; set; }
        public string LabelPrinterMode { get; set; } = "windows";
        public string LabelPrinterName { get; set; } = "";
        public string LabelPrinterIp { get; set; } = "";
        public int LabelPrinterPort { get; set; } = 9100;
        public string LabelBrand { get; set; } = "TSC";
        public string LabelLanguage { get; set; } = "TSPL";
        public int Port { get; set; } = 9723;
        public List<string> AllowedOrigins { get; set; } = new List<string>();

        /// <summary>
        /// The per-user roaming application data folder, shared by config.json and bridge.log.
        /// </summary>
        public static string Dir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ixdanor"); }
        }
        private static string FilePath { get { return Path.Combine(Dir, "config.json"); } }

        /// <summary>
        /// Never throws: a missing file, unreadable JSON or a literal null all fall back to
        /// defaults, and failures are logged.
        /// </summary>
        public static BridgeConfig Load()
        {
            try
            {
                if (File.Exists(FilePath))
                    return JsonSerializer.Deserialize<BridgeConfig>(File.ReadAllText(FilePath)) ?? new BridgeConfig();
            }
            catch (Exception ex) { Log.Write("config load failed: " + ex.Message); }
            return new BridgeConfig();
        }

        public void Save()
        {
            // Creates the folder on first save, because Load does not create it.
            Directory.CreateDirectory(Dir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }

        public string PrinterDescription()
        {
            // Emptiness is tested with ==, so a whitespace-only name or IP is shown as-is rather
            // than as the placeholder.
            if (PrinterMode == "network") return PrinterIp == "" ? "(no network printer set)" : PrinterIp + ":" + PrinterPort + " (raw TCP)";
            return PrinterName == "" ? "(Windows default printer)" : PrinterName;
        }

        public string LabelPrinterDescription()
        {
            if (!LabelPrinterEnabled) return "(not configured)";
            if (LabelPrinterMode == "network") return LabelPrinterIp == "" ? "(no network printer set)" : LabelPrinterIp + ":" + LabelPrinterPort + " (raw TCP)";
            return LabelPrinterName == "" ? "(none selected)" : LabelPrinterName;
        }
    }

    /// <summary>
    /// Serialises writes from concurrent request threads and never lets a logging failure reach the
    /// caller.
    /// </summary>
    public static class Log
    {
        private static readonly object Gate = new object();
        public static string FilePath { get { return Path.Combine(BridgeConfig.Dir, "bridge.log"); } }

        public static void Write(string line)
        {
            try
            {
                lock (Gate)
                {
                    Directory.CreateDirectory(BridgeConfig.Dir);
                    // Crude rotation: once the file passes about 1,000,000 bytes it is deleted,
                    // and the next line starts a new file.
                    if (File.Exists(FilePath) && new FileInfo(FilePath).Length > 1000000) File.Delete(FilePath);
                    File.AppendAllText(FilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + Environment.NewLine);
                }
            }
            catch { }
        }
    }

    public static class PrintService
    {
        // Cash-drawer kick (esc/pos default)
        public static readonly byte[] DrawerPulse = { 0x1B, 0x70, 0x00, 0x19, 0xFA };

        /// <summary>
        /// When OpenDrawer is set, the pulse bytes are appended after the job, so the drawer opens
        /// once the receipt data has been sent. For a 300-byte job the printer receives 305 bytes.
        /// </summary>
        public static void Send(BridgeConfig cfg, byte[] bytes)
        {
            if (cfg.OpenDrawer)
            {
                byte[] withDrawer = new byte[bytes.Length + DrawerPulse.Length];
                bytes.CopyTo(withDrawer, 0);
                DrawerPulse.CopyTo(withDrawer, bytes.Length);
                bytes = withDrawer;
            }
            if (cfg.PrinterMode == "network")
            {
                if (string.IsNullOrWhiteSpace(cfg.PrinterIp)) throw new InvalidOperationException("No network printer IP configured.");
                // A zero or negative port falls back to 9100.
                SendTcp(cfg.PrinterIp.Trim(), cfg.PrinterPort <= 0 ? 9100 : cfg.PrinterPort, bytes);
            }
            else
            {
                // A blank name resolves to the system default printer, as reported by a new
                // PrinterSettings instance.
                string target = string.IsNullOrWhiteSpace(cfg.PrinterName) ? new PrinterSettings().PrinterName : cfg.PrinterName;
                RawPrinterHelper.Send(target, bytes, "Q Billz receipt");
            }
        }

        // Sends a TSPL/ZPL/EZPL label payload. Intentionally omits the esc/pos
        // drawer kick - label scripts are never followed by a drawer pulse.
        public static void SendLabel(BridgeConfig cfg, byte[] bytes)
        {
            if (cfg.LabelPrinterMode == "network")
            {
                if (string.IsNullOrWhiteSpace(cfg.LabelPrinterIp)) throw new InvalidOperationException("No network label printer IP configured.");
                SendTcp(cfg.LabelPrinterIp.Trim(), cfg.LabelPrinterPort <= 0 ? 9100 : cfg.LabelPrinterPort, bytes);
            }
            else
            {
                // Unlike Send, there is no fallback to the default printer; a label target must be
                // named.
                if (string.IsNullOrWhiteSpace(cfg.LabelPrinterName)) throw new InvalidOperationException("No label printer selected.");
                RawPrinterHelper.Send(cfg.LabelPrinterName, bytes, "Q Billz label");
            }
        }

        private static void SendTcp(string host, int port, byte[] bytes)
        {
            using (TcpClient client = new TcpClient())
            {
                // Wait returns false after four seconds without a connection, which becomes a
                // TimeoutException. A refused connection instead surfaces from Wait as an
                // exception from the connect task.
                if (!client.ConnectAsync(host, port).Wait(TimeSpan.FromSeconds(4))) throw new TimeoutException("Printer " + host + ":" + port + " did not answer within 4 seconds.");
                using (NetworkStream s = client.GetStream())
                {
                    s.Write(bytes, 0, bytes.Length);
                    s.Flush();
                    Thread.Sleep(250); // allow buffer drain before closing
                }
            }
        }

        /// <summary>
        /// Returns the installed printer names, which GET /printers passes to the page as-is.
        /// </summary>
        public static List<string> InstalledPrinters()
        {
            List<string> list = new List<string>();
            foreach (string n in PrinterSettings.InstalledPrinters) list.Add(n);
            return list;
        }

        /// <summary>
        /// Only "32" and "48" change the width. "auto", "42" and any other value give 42.
        /// </summary>
        public static int EffectiveCols(BridgeConfig cfg)
        {
            return cfg.Cols == "32" ? 32 : (cfg.Cols == "48" ? 48 : 42);
        }

        public static byte[] TestReceipt(BridgeConfig cfg)
        {
            int cols = EffectiveCols(cfg);
            // Built as raw bytes: printer control sequences interleaved with ASCII text.
            List<byte> bytes = new List<byte> { 0x1B, 0x40 }; // init
            void AddText(string s) { bytes.AddRange(Encoding.ASCII.GetBytes(s)); }
            void AddRaw(params byte[] b) { bytes.AddRange(b); }

            AddRaw(0x1B, 0x61, 0x01); AddRaw(0x1D, 0x21, 0x11);
            AddText("Q Billz\n");
            AddRaw(0x1D, 0x21, 0x00);
            AddText("PRINT BRIDGE TEST\n");
            AddRaw(0x1B, 0x61, 0x00);
            AddText(new string('-', cols) + "\n");
            AddText("Printer : " + cfg.PrinterDescription() + "\n");
            AddText("Mode    : " + (cfg.PrinterMode == "network" ? "Network (TCP 9100)" : "Windows spooler") + "\n");
            AddText($"Width   : {cols} chars/line ({cfg.Cols})\n");
            AddText("Time    : " + DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss") + "\n");
            AddText(new string('-', cols) + "\n");
            // A ruler line that fills the configured width exactly. With 32 columns it is ten
            // digits followed by 22 '#' characters; Math.Max guards widths under 10.
            AddText("0123456789".PadRight(10) + new string('#', Math.Max(0, cols - 10)) + "\n");
            AddText(new string('-', cols) + "\n");
            AddRaw(0x1B, 0x61, 0x01);
            AddText("If this receipt is readable and\nthe line above spans the paper,\nthe bridge is working!\n");
            AddRaw(0x1B, 0x61, 0x00);
            AddRaw(0x1B, 0x64, 0x04);
            AddRaw(0x1D, 0x56, 0x42, 0x00);
            return bytes.ToArray();
        }

        /// <summary>
        /// The language match is case-insensitive, and any unrecognised value prints the TSPL
        /// sample.
        /// </summary>
        public static byte[] TestLabel(BridgeConfig cfg)
        {
            string payload;
            switch (cfg.LabelLanguage.ToUpperInvariant())
            {
                case "ZPL": payload = ZplTestLabel(); break;
                case "EZPL": payload = EzplTestLabel(); break;
                default: payload = TsplTestLabel(); break;
            }
            return Encoding.ASCII.GetBytes(payload);
        }

        private static string TsplTestLabel()
        {
            return "SIZE 100 mm, 75 mm\r\n" +
                   "GAP 3 mm, 0 mm\r\n" +
                   "DIRECTION 1\r\n" +
                   "CLS\r\n" +
                   "TEXT 20,20,\"3\",0,1,1,\"Q Billz\"\r\n" +
                   "TEXT 20,60,\"2\",0,1,1,\"LABEL PRINTER TEST\"\r\n" +
                   "TEXT 20,100,\"1\",0,1,1,\"" + DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss") + "\"\r\n" +
                   "BARCODE 20,140,\"128\",80,1,0,2,2,\"1234567890\"\r\n" +
                   "PRINT 1,1\r\n";
        }

        private static string ZplTestLabel()
        {
            return "^XA\r\n" +
                   "^PW800\r\n" +
                   "^LL600\r\n" +
                   "^CF0,50\r\n" +
                   "^FO20,20^FDQ Billz^FS\r\n" +
                   "^CF0,35\r\n" +
                   "^FO20,80^FDLABEL PRINTER TEST^FS\r\n" +
                   "^CF0,25\r\n" +
                   "^FO20,130^FD" + DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss") + "^FS\r\n" +
                   "^BY2\r\n" +
                   "^FO20,170^BCN,80,Y,N,N^FD1234567890^FS\r\n" +
                   "^XZ\r\n";
        }

        private static string EzplTestLabel()
        {
            return "^Q75,3\r\n" +
                   "^W100\r\n" +
                   "^H10\r\n" +
                   "^P1\r\n" +
                   "^S2\r\n" +
                   "~Q+0\r\n" +
                   "^AT\r\n" +
                   "Th20V20Q Billz\r\n" +
                   "Th12V60QLABEL PRINTER TEST\r\n" +
                   "Th10V95Q" + DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss") + "\r\n" +
                   "B20,130,0,1,2,2,80,B,\"1234567890\"\r\n" +
                   "E\r\n";
        }
    }

    public static class Program
    {
        public static Icon AppIcon;

        [STAThread]
        public static void Main()
        {
            // The named mutex is owned for the whole Application.Run call because the using block
            // encloses it; a second launch sees createdNew false and exits.
            using (Mutex mutex = new Mutex(true, "IxdaNor_SingleInstance", out bool createdNew))
            {
                if (!createdNew)
                {
                    MessageBox.Show("Q Billz Printer Bridge is already running - look for the Q icon in the system tray.", "Q Billz Printer Bridge", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Must be set before TrayContext is built, because its NotifyIcon reads
                // Program.AppIcon.
                AppIcon = LoadAppIcon();
                Application.Run(new TrayContext());
            }
        }

        /// <summary>
        /// Falls back to the stock application icon if the embedded resource is missing or
        /// unreadable.
        /// </summary>
        private static Icon LoadAppIcon()
        {
            try
            {
                using (Stream stream = typeof(Program).Assembly.GetManifestResourceStream("IxdaNor.AppIcon.ico"))
                    if (stream != null) return new Icon(stream);
            }
            catch { }
            return SystemIcons.Application;
        }
    }

    /// <summary>
    /// Launch at sign-in through the current user's Run key.
    /// </summary>
    public static class Autostart
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string Name = "IxdaNor";

        public static bool IsEnabled()
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey))
                return k?.GetValue(Name) != null;
        }

        public static void SetEnabled(bool on)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                // The path is quoted so an install folder with spaces still starts correctly.
                if (on) k.SetValue(Name, "\"" + Application.ExecutablePath + "\"");
                else k.DeleteValue(Name, false);
            }
        }
    }

    public class TrayContext : ApplicationContext
    {
        private readonly BridgeConfig _config;
        private readonly BridgeServer _server;
        private readonly NotifyIcon _tray;
        private SettingsForm _form;

        /// <summary>
        /// Loads config, starts the server, then builds the tray menu; the settings window shares
        /// the same config and server objects.
        /// </summary>
        public TrayContext()
        {
            _config = BridgeConfig.Load();
            _server = new BridgeServer(() => _config);
            _server.Start();

            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("Open Settings", null, (_, _) => ShowSettings());
            menu.Items.Add("Test Print", null, (_, _) => TrayTestPrint());
            menu.Items.Add("Open Log", null, (_, _) => { try { Process.Start("notepad.exe", Log.FilePath); } catch { } });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Exit", null, (_, _) => ExitApp());

            _tray = new NotifyIcon
            {
                Icon = Program.AppIcon,
                Text = "Q Billz Printer Bridge",
                Visible = true,
                ContextMenuStrip = menu
            };
            _tray.DoubleClick += (_, _) => ShowSettings();

            // && binds tighter than ||, so settings open on first run (Windows mode with no
            // printer named) or whenever --settings is passed.
            if (_config.PrinterName == "" && _config.PrinterMode == "windows" || Environment.GetCommandLineArgs().Contains("--settings"))
                ShowSettings();
        }

        private void ShowSettings()
        {
            // Reuses one settings window and recreates it only after it has been closed and
            // disposed.
            if (_form == null || _form.IsDisposed) _form = new SettingsForm(_config, _server);
            _form.Show();
            _form.WindowState = FormWindowState.Normal;
            _form.Activate();
            _form.RefreshHero();
        }

        private void TrayTestPrint()
        {
            // Captured on the UI thread before Task.Run, so the failure balloon can be posted back
            // to it; the NotifyIcon belongs to the UI thread.
            SynchronizationContext ui = SynchronizationContext.Current;
            // Printing runs off the UI thread so a slow or unreachable printer does not freeze the
            // tray menu.
            _ = Task.Run(() =>
            {
                try
                {
                    PrintService.Send(_config, PrintService.TestReceipt(_config));
                    Log.Write("test receipt (from tray) -> " + _config.PrinterDescription());
                }
                catch (Exception ex)
                {
                    Log.Write("tray test print failed: " + ex.Message);
                    ui.Post(_ => _tray.ShowBalloonTip(4000, "Q Billz Printer Bridge", "Test print failed: " + ex.Message, ToolTipIcon.Warning), null);
                }
            });
        }

        private void ExitApp()
        {
            // Hiding the icon before exit keeps a stale icon from lingering in the notification
            // area.
            _tray.Visible = false;
            _server.Stop();
            Application.Exit();
        }
    }
}
