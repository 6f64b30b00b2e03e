/*
 * Runs a single-copy desktop launcher that serves a web app, embedded in the assembly, from a
 * loopback HTTP server and shows it in an Edge, Chrome or Brave app window that uses a profile
 * folder of its own. Main holds a named mutex; a second launch only reopens the address stored in
 * running.txt. The first launch loads the embedded files, makes a token, binds a port and writes
 * the address. It then starts an accept thread that hands each connection to Handle on the thread
 * pool. Handle serves static files and the token-gated /__save and /__open endpoints. Main then
 * blocks until the browser releases the profile lockfile or the fallback window closes, and cleans
 * up.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Drawing;

namespace SlowedNSpedUp
{
    static class Program
    {
        const string AppName = "Slowed n Sped Up";
        /// <summary>
        /// StartListener tries this port and the next 19, so 47231 through 47250.
        /// </summary>
        const int FirstPort = 47231;

        /// <summary>
        /// Made of 32 lowercase hex characters, set in Main before the server thread starts,
        /// compared with the X-DW-Token header and written into index.html.
        /// </summary>
        static string token;
        /// <summary>
        /// Set by StartListener; used both to build the app URL and to check the Host header.
        /// </summary>
        static int port;
        /// <summary>
        /// Set before the server starts, because Handle reads the lame.min.js override from it.
        /// </summary>
        static string dataDir;

        // Sites the in-app links are allowed to open (everything else is ignored).
        static readonly string[] OpenableHosts = { "paypal.me", "www.paypal.me", "paypal.com",
                                                   "www.paypal.com", "lame.sourceforge.net",
                                                   "app-site.example", "www.app-site.example" };

        /// <summary>
        /// Keys are resource names without the "www/" prefix, compared case-insensitively.
        /// LoadFiles fills it before the server thread starts, and handler threads only read it
        /// afterwards.
        /// </summary>
        static readonly Dictionary<string, byte[]> Files =
            new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        [STAThread]
        static int Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            dataDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppName);
            Directory.CreateDirectory(dataDir);
            // A separate browser user-data folder, so its lockfile reflects only the app window's
            // browser process.
            string profile = Path.Combine(dataDir, "window");
            // Holds the app URL so that a second launch can reopen the running instance instead of
            // starting a server.
            string runFile = Path.Combine(dataDir, "running.txt");
            string browser = FindBrowser();

            // The browser this launches can outlive this program, so a later launch could
            // otherwise think the app closed and start a second copy.
            bool notAlreadyRunning;
            // The mutex is requested as initially owned. notAlreadyRunning is false when another
            // process already holds the name. Disposing it at the end of the block frees the name
            // only after cleanup.
            using (new Mutex(true, @"Local\SlowedNSpedUp.App", out notAlreadyRunning))
            {
                if (!notAlreadyRunning)
                {
                    string address = null;
                    try { address = File.ReadAllText(runFile).Trim(); }
                    catch { }
                    if (!string.IsNullOrEmpty(address))
                    {
                        // firstRun is false here, so the reopened window gets no size or position
                        // arguments.
                        Open(browser, profile, address, false);
                        return 0;
                    }
                    MessageBox.Show(AppName + " is already open.", AppName,
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return 0;
                }

                // Files and token must be ready before the Serve thread starts, because handler
                // threads read them without locking.
                LoadFiles();
                token = NewToken();
                TcpListener listener = StartListener();
                if (listener == null)
                {
                    MessageBox.Show(AppName + " could not start. Restart your computer and try again.",
                        AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return 1;
                }

                string url = "http://127.0.0.1:" + port + "/";
                try { File.WriteAllText(runFile, url); } catch { }
                // A background thread, so it does not keep the process alive once Main returns.
                new Thread(() => Serve(listener)) { IsBackground = true }.Start();

                if (browser != null)
                {
                    // Checked before PrepareProfile creates the folder, so it is true only on the
                    // first launch, which is when the window size and position are passed.
                    bool first = !Directory.Exists(profile);
                    PrepareProfile(profile);
                    Open(browser, profile, url, first);
                    // Waits up to 25 s for the browser to take the profile lock, then polls every
                    // 700 ms until the lock is released, which is when the browser process for
                    // that profile exits.
                    if (WaitForWindow(profile, 25000))
                    {
                        while (ProfileInUse(profile)) Thread.Sleep(700);
                    }
                    else
                    {
                        // The app window never appeared. Keep a small window open instead
                        // of silently exiting while the browser tab stays open.
                        KeepOpenWindow(browser, profile, url);
                    }
                }
                else
                {
                    // With no browser found, the fallback window gets a null browser, so "Open it
                    // again" also goes through the default browser.
                    OpenInDefaultBrowser(url);
                    KeepOpenWindow(null, profile, url);
                }

                // Stopping the listener makes AcceptTcpClient throw, which ends the Serve loop.
                // Deleting the run file keeps a stale address from being reused.
                try { listener.Stop(); } catch { }
                try { File.Delete(runFile); } catch { }
            }
            return 0;
        }

        // ---------------------------------------------------------------- browser

        static string FindBrowser()
        {
            // The order sets the preference: Edge, then Chrome, then Brave. Each is looked up in
            // App Paths under the current user first, then in the 64-bit and 32-bit machine views.
            string[] exes = { "msedge.exe", "chrome.exe", "brave.exe" };
            foreach (string exe in exes)
            {
                string p = FromAppPaths(Registry.CurrentUser, exe)
                        ?? FromAppPaths(RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64), exe)
                        ?? FromAppPaths(RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32), exe);
                if (p != null) return p;
            }

            // ProgramW6432 gives the 64-bit Program Files folder even when this process runs as
            // 32-bit.
            string pf  = Environment.GetEnvironmentVariable("ProgramW6432") ?? Environment.GetEnvironmentVariable("ProgramFiles");
            string pf86 = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            string localapp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Known install locations, used only when no App Paths entry points to an existing
            // file. Combine yields null for a missing base folder, and the loop below skips those.
            string[] guesses = {
                Combine(pf86, @"Microsoft\Edge\Application\msedge.exe"),
                Combine(pf, @"Microsoft\Edge\Application\msedge.exe"),
                Combine(pf, @"Google\Chrome\Application\chrome.exe"),
                Combine(pf86, @"Google\Chrome\Application\chrome.exe"),
                Combine(localapp, @"Google\Chrome\Application\chrome.exe"),
                Combine(pf, @"BraveSoftware\Brave-Browser\Application\brave.exe"),
                Combine(localapp, @"BraveSoftware\Brave-Browser\Application\brave.exe")
            };
            foreach (string g in guesses)
                if (g != null && File.Exists(g)) return g;

            return null; // nothing found: use the default browser instead
        }

        static string Combine(string a, string b)
        {
            // Returns null rather than a relative path when the environment variable or folder is
            // missing.
            return string.IsNullOrEmpty(a) ? null : Path.Combine(a, b);
        }

        static string FromAppPaths(RegistryKey root, string exe)
        {
            try
            {
                // Reads the key's default value, trims spaces and surrounding quotes, and returns
                // the path only if that file exists. Any registry error counts as not found.
                using (RegistryKey k = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + exe))
                {
                    if (k == null) return null;
                    string p = k.GetValue(null) as string;
                    if (string.IsNullOrEmpty(p)) return null;
                    p = p.Trim().Trim('"');
                    return File.Exists(p) ? p : null;
                }
            }
            catch { return null; }
        }

        static void PrepareProfile(string profile)
        {
            Directory.CreateDirectory(profile);
            string localState = Path.Combine(profile, "Local State");
            // Written only when missing, so state that the browser later saves in this profile is
            // kept. It turns the browser's background mode off for this profile.
            if (!File.Exists(localState))
            {
                try { File.WriteAllText(localState, "{\"background_mode\":{\"enabled\":false}}"); }
                catch { }
            }
        }

        static void Open(string browser, string profile, string url, bool firstRun)
        {
            if (browser == null) { OpenInDefaultBrowser(url); return; }

            StringBuilder args = new StringBuilder();
            // The profile path is quoted because it can contain spaces. --app opens the URL in a
            // window without browser UI.
            args.Append("--user-data-dir=\"").Append(profile).Append("\" ");
            args.Append("--app=").Append(url).Append(' ');
            args.Append("--no-first-run --no-default-browser-check --disable-sync --hide-crash-restore-bubble ");
            args.Append("--autoplay-policy=no-user-gesture-required ");
            args.Append("--disable-features=Translate --lang=en-US ");
            if (firstRun)
            {
                // First-run sizing: with a 1920x1040 working area at 144 DPI, scale is 1.5, giving
                // 1280x693. Then w = min(1180, 1220) = 1180 and h = min(900, 653) = 653, placed at
                // x = 50, y = 20. Because scale is never below 1, low DPI never enlarges the
                // numbers.
                Rectangle wa = Screen.PrimaryScreen.WorkingArea;
                float scale = 1f;
                using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                    scale = Math.Max(1f, g.DpiX / 96f);
                // The browser works in physical pixels; the screen in device-independent ones.
                int wa_w = (int)(wa.Width / scale), wa_h = (int)(wa.Height / scale);
                int w = Math.Min(1180, wa_w - 60), h = Math.Min(900, wa_h - 40);
                int x = (int)(wa.Left / scale) + (wa_w - w) / 2;
                int y = (int)(wa.Top / scale) + (wa_h - h) / 2;
                args.Append("--window-size=").Append(w).Append(',').Append(h).Append(' ');
                args.Append("--window-position=").Append(x).Append(',').Append(y).Append(' ');
            }

            ProcessStartInfo psi = new ProcessStartInfo(browser, args.ToString().Trim());
            // Starts the executable directly with these arguments. If it fails to start, the URL
            // goes to the default browser instead.
            psi.UseShellExecute = false;
            try { Process.Start(psi); }
            catch { OpenInDefaultBrowser(url); }
        }

        static void OpenInDefaultBrowser(string url)
        {
            // Process.Start with a URL hands it to the shell's default handler. Any failure is
            // ignored.
            try { Process.Start(url); } catch { }
        }

        /// <summary>
        /// The browser holds its profile lockfile open exclusively while running. If this exclusive
        /// open succeeds, nobody holds it. A missing file also means not in use.
        /// </summary>
        static bool ProfileInUse(string profile)
        {
            string lockFile = Path.Combine(profile, "lockfile");
            if (!File.Exists(lockFile)) return false;
            try
            {
                using (new FileStream(lockFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                return false;
            }
            catch (IOException) { return true; }
            catch (UnauthorizedAccessException) { return true; }
        }

        /// <summary>
        /// Polls every 250 ms and returns true as soon as the lock is held, or false after ms
        /// milliseconds.
        /// </summary>
        static bool WaitForWindow(string profile, int ms)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms)
            {
                if (ProfileInUse(profile)) return true;
                Thread.Sleep(250);
            }
            return false;
        }

        static void KeepOpenWindow(string browser, string profile, string url)
        {
            // Application.Run blocks until this form closes. Main then continues with shutdown, so
            // closing the form ends the app.
            Form f = new Form();
            f.Text = AppName;
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MaximizeBox = false;
            f.StartPosition = FormStartPosition.CenterScreen;
            f.ClientSize = new Size(380, 130);
            f.Font = SystemFonts.MessageBoxFont;
            try { f.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            Label msg = new Label();
            msg.Text = AppName + " is open in your browser." +
                "\nKeep this window open while you use it. Closing it quits the app.";
            msg.SetBounds(16, 14, 350, 52);
            Button again = new Button();
            again.Text = "Open it again";
            again.SetBounds(16, 80, 130, 32);
            // Reopens without window sizing. With a null browser it opens the default browser.
            again.Click += delegate { Open(browser, profile, url, false); };
            Button quit = new Button();
            quit.Text = "Quit";
            quit.SetBounds(274, 80, 90, 32);
            quit.Click += delegate { f.Close(); };
            f.Controls.Add(msg);
            f.Controls.Add(again);
            f.Controls.Add(quit);
            Application.Run(f);
        }

        // ----------------------------------------------------------------- server

        static void LoadFiles()
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            foreach (string res in asm.GetManifestResourceNames())
            {
                const string prefix = "www/";
                if (!res.StartsWith(prefix, StringComparison.Ordinal)) continue;
                using (Stream s = asm.GetManifestResourceStream(res))
                using (MemoryStream ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    Files[res.Substring(prefix.Length)] = ms.ToArray();
                }
            }
        }

        static string NewToken()
        {
            // Only this program and the page it loads know the token, so other
            // websites can't call the helper even while this browser window is open.
            byte[] b = new byte[16];
            // 16 random bytes are formatted as hex with the dashes removed, giving a 32-character
            // token.
            using (RNGCryptoServiceProvider r = new RNGCryptoServiceProvider()) r.GetBytes(b);
            return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
        }

        static TcpListener StartListener()
        {
            // Binds to loopback only. The first port that starts wins and is stored in port before
            // returning. Null after all 20 ports fail.
            for (int p = FirstPort; p < FirstPort + 20; p++)
            {
                try
                {
                    TcpListener l = new TcpListener(IPAddress.Loopback, p);
                    l.Start();
                    port = p;
                    return l;
                }
                catch (SocketException) { }
            }
            return null;
        }

        /// <summary>
        /// Runs until AcceptTcpClient throws, which happens after Main stops the listener. Each
        /// connection is handled on a thread-pool thread.
        /// </summary>
        static void Serve(TcpListener listener)
        {
            while (true)
            {
                TcpClient c;
                try { c = listener.AcceptTcpClient(); }
                catch { break; }
                ThreadPool.QueueUserWorkItem(delegate { Handle(c); });
            }
        }

        /// <summary>
        /// Serves one request per connection, since every reply says Connection: close. Any
        /// exception drops the connection without a reply, and the using block closes the client.
        /// </summary>
        static void Handle(TcpClient client)
        {
            using (client)
            {
                try
                {
                    // A stalled read or write throws after 30 s, ending the request.
                    client.ReceiveTimeout = 30000;
                    client.SendTimeout = 30000;
                    NetworkStream s = client.GetStream();

                    // A null or empty request line means the peer sent nothing usable. Headers are
                    // read up to the blank line. Lines without a colon are ignored, and a repeated
                    // header keeps its last value.
                    string line = ReadLine(s);
                    if (string.IsNullOrEmpty(line)) return;

                    Dictionary<string, string> headers =
                        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    string h;
                    while (!string.IsNullOrEmpty(h = ReadLine(s)))
                    {
                        int colon = h.IndexOf(':');
                        if (colon > 0) headers[h.Substring(0, colon).Trim()] = h.Substring(colon + 1).Trim();
                    }

                    // For example "GET /a.js?x=1 HTTP/1.1" gives method GET, path "/a.js" and
                    // query "x=1".
                    string[] parts = line.Split(' ');
                    if (parts.Length < 2) return;
                    string method = parts[0].ToUpperInvariant();
                    string path = parts[1];
                    string query = "";
                    int q = path.IndexOf('?');
                    if (q >= 0) { query = path.Substring(q + 1); path = path.Substring(0, q); }

                    // Another site trying to talk to the helper: refuse.
                    string host;
                    // A missing Host leaves host null, which also fails. The comparison is exact
                    // and case-sensitive, including the port.
                    headers.TryGetValue("Host", out host);
                    if (host != "127.0.0.1:" + port && host != "localhost:" + port)
                    {
                        Send(s, 403, "text/plain", Utf8("Forbidden"), false);
                        return;
                    }

                    // The browser can't write a file outside what it lets a page ask for, so the
                    // finished song goes through here and then through a save dialog.
                    if (path == "/__save" || path == "/__open")
                    {
                        string got;
                        // A missing header gives null, which never equals the token.
                        headers.TryGetValue("X-DW-Token", out got);
                        if (got != token) { Send(s, 403, "text/plain", Utf8("Forbidden"), false); return; }
                        if (path == "/__open")
                        {
                            // /__open accepts any method and answers 204 whether or not OpenLink
                            // opened anything.
                            OpenLink(QueryValue(query, "u"));
                            Send(s, 204, null, new byte[0], false);
                            return;
                        }
                        if (method != "POST") { Send(s, 405, "text/plain", Utf8("Method not allowed"), false); return; }
                        // An absent or unparsable Content-Length leaves len at 0, which also gets
                        // 413. The upper bound is below int.MaxValue, so the cast keeps the value.
                        // The whole body is held in memory.
                        long len = 0;
                        string lenText;
                        if (headers.TryGetValue("Content-Length", out lenText)) long.TryParse(lenText, out len);
                        if (len <= 0 || len > 1800000000L) { Send(s, 413, "text/plain", Utf8("Too large"), false); return; }
                        byte[] body = ReadBody(s, (int)len);
                        // Blocks this pool thread until the user closes the save dialog.
                        string answer = SaveWithDialog(QueryValue(query, "name"), body);
                        Send(s, 200, "application/json; charset=utf-8", Utf8(answer), false);
                        return;
                    }

                    if (method != "GET" && method != "HEAD")
                    {
                        Send(s, 405, "text/plain", Utf8("Method not allowed"), false); return;
                    }

                    // The path is unescaped and its leading slashes are stripped, and "/" maps to
                    // index.html. Names are looked up only in Files, so anything else gets 404,
                    // apart from the lame.min.js override.
                    string name = Uri.UnescapeDataString(path).TrimStart('/');
                    if (name == "") name = "index.html";

                    byte[] data = null;
                    if (name == "lame.min.js")
                    {
                        // Newly fetched LAME, used on the next launch.
                        string over = Path.Combine(Path.Combine(dataDir, "override"), "lame.min.js");
                        if (File.Exists(over)) data = File.ReadAllBytes(over);
                    }
                    if (data == null && !Files.TryGetValue(name, out data))
                    {
                        Send(s, 404, "text/plain", Utf8("Not found"), false);
                        return;
                    }
                    // The placeholder is replaced on every request, so the page can send the token
                    // in X-DW-Token.
                    if (name == "index.html")
                        data = Utf8(Encoding.UTF8.GetString(data).Replace("__DW_TOKEN__", token));

                    // For HEAD, Send writes the full Content-Length but no body.
                    Send(s, 200, MimeOf(name), data, method == "HEAD");
                }
                catch { }
            }
        }

        /// <summary>
        /// Each byte becomes one char, stopping at '\n' and dropping a trailing '\r'. A line longer
        /// than 16384 chars comes back cut off. End of stream with nothing read gives null, which
        /// ends the header loop.
        /// </summary>
        static string ReadLine(Stream s)
        {
            StringBuilder sb = new StringBuilder();
            while (sb.Length < 16384)
            {
                int b = s.ReadByte();
                if (b < 0) return sb.Length > 0 ? sb.ToString() : null;
                if (b == '\n') return sb.ToString().TrimEnd('\r');
                sb.Append((char)b);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Loops because Read can return fewer bytes than asked. An early close throws, and Handle
        /// drops the connection.
        /// </summary>
        static byte[] ReadBody(Stream s, int len)
        {
            byte[] buf = new byte[len];
            int read = 0;
            while (read < len)
            {
                int n = s.Read(buf, read, len - read);
                if (n <= 0) throw new IOException("connection closed");
                read += n;
            }
            return buf;
        }

        static void Send(Stream s, int code, string type, byte[] body, bool headOnly)
        {
            // Maps only the codes this file sends; any other code gets "Error".
            string reason = code == 200 ? "OK" : code == 404 ? "Not Found" :
                            code == 405 ? "Method Not Allowed" : code == 413 ? "Payload Too Large" :
                            code == 204 ? "No Content" : code == 403 ? "Forbidden" : "Error";
            StringBuilder sb = new StringBuilder();
            sb.Append("HTTP/1.1 ").Append(code).Append(' ').Append(reason).Append("\r\n");
            if (type != null) sb.Append("Content-Type: ").Append(type).Append("\r\n");
            sb.Append("Content-Length: ").Append(body.Length).Append("\r\n");
            sb.Append("Cache-Control: no-store\r\n");
            sb.Append("X-Content-Type-Options: nosniff\r\n");
            sb.Append("Connection: close\r\n\r\n");
            byte[] hb = Encoding.ASCII.GetBytes(sb.ToString());
            s.Write(hb, 0, hb.Length);
            if (!headOnly && body.Length > 0) s.Write(body, 0, body.Length);
            s.Flush();
        }

        static string MimeOf(string path)
        {
            // Unknown extensions are sent as text/plain. With nosniff, the browser will not guess
            // a different type.
            string ext = Path.GetExtension(path).ToLowerInvariant();
            switch (ext)
            {
                case ".html": return "text/html; charset=utf-8";
                case ".js": return "text/javascript; charset=utf-8";
                case ".css": return "text/css; charset=utf-8";
                case ".png": return "image/png";
                case ".svg": return "image/svg+xml";
                case ".ico": return "image/x-icon";
                case ".json": return "application/json; charset=utf-8";
                default: return "text/plain; charset=utf-8";
            }
        }

        static byte[] Utf8(string s) { return Encoding.UTF8.GetBytes(s); }

        /// <summary>
        /// Returns the first pair whose key matches exactly. Pairs without '=' are skipped, and a
        /// bad escape gives null. For example, "name=my%20song.mp3&amp;x=1" with key "name" gives
        /// "my song.mp3". '+' is not turned into a space.
        /// </summary>
        static string QueryValue(string query, string key)
        {
            foreach (string pair in query.Split('&'))
            {
                int eq = pair.IndexOf('=');
                if (eq < 0 || pair.Substring(0, eq) != key) continue;
                try { return Uri.UnescapeDataString(pair.Substring(eq + 1)); }
                catch { return null; }
            }
            return null;
        }

        // Only links to these sites are opened, and only over http or https.
        static void OpenLink(string u)
        {
            Uri link;
            if (string.IsNullOrEmpty(u) || !Uri.TryCreate(u, UriKind.Absolute, out link)) return;
            if (link.Scheme != Uri.UriSchemeHttps && link.Scheme != Uri.UriSchemeHttp) return;
            // The host is lowercased and must equal a list entry exactly, so a subdomain that is
            // not listed is ignored. The normalized AbsoluteUri is what gets opened.
            if (Array.IndexOf(OpenableHosts, link.Host.ToLowerInvariant()) < 0) return;
            OpenInDefaultBrowser(link.AbsoluteUri);
        }

        // The dialog has to run on its own window in its own thread.
        static readonly object SaveLock = new object();

        /// <summary>
        /// SaveLock lets only one save dialog run at a time, so concurrent saves wait. The dialog
        /// runs on a new STA thread, which the common dialogs need. A hidden, transparent, topmost
        /// 1x1 owner brings it to the front. Join blocks until the thread finishes, then the result
        /// set inside it is returned. A cancelled dialog leaves saved:false.
        /// </summary>
        static string SaveWithDialog(string name, byte[] body)
        {
            lock (SaveLock)
            {
                string result = "{\"saved\":false}";
                Thread t = new Thread(delegate ()
                {
                    using (Form owner = new Form())
                    {
                        owner.ShowInTaskbar = false;
                        owner.FormBorderStyle = FormBorderStyle.None;
                        owner.StartPosition = FormStartPosition.CenterScreen;
                        owner.Size = new Size(1, 1);
                        owner.Opacity = 0;
                        owner.TopMost = true;
                        owner.Show();
                        owner.Activate();
                        using (SaveFileDialog dlg = new SaveFileDialog())
                        {
                            // The cleaned name's extension picks the filter. Extensions other than
                            // mp3, wav, mp4 or webm get "All files".
                            string file = SafeFileName(name);
                            string ext = Path.GetExtension(file).TrimStart('.').ToLowerInvariant();
                            dlg.Title = "Save your song";
                            dlg.FileName = file;
                            dlg.DefaultExt = ext;
                            dlg.AddExtension = true;
                            dlg.OverwritePrompt = true;
                            dlg.Filter = ext == "mp3" ? "MP3 audio (*.mp3)|*.mp3" :
                                         ext == "wav" ? "WAV audio (*.wav)|*.wav" :
                                         ext == "mp4" ? "MP4 video (*.mp4)|*.mp4" :
                                         ext == "webm" ? "WebM video (*.webm)|*.webm" : "All files (*.*)|*.*";
                            string downloads = Path.Combine(
                                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                            // Reuses the folder of the last successful save in this run. Otherwise
                            // it uses Downloads if that exists, else My Music.
                            dlg.InitialDirectory = lastFolder ??
                                (Directory.Exists(downloads) ? downloads :
                                    Environment.GetFolderPath(Environment.SpecialFolder.MyMusic));
                            if (dlg.ShowDialog(owner) == DialogResult.OK)
                            {
                                try
                                {
                                    File.WriteAllBytes(dlg.FileName, body);
                                    lastFolder = Path.GetDirectoryName(dlg.FileName);
                                    result = "{\"saved\":true,\"name\":" + Json(Path.GetFileName(dlg.FileName)) +
                                             ",\"folder\":" + Json(lastFolder) + "}";
                                }
                                catch (Exception e)
                                {
                                    // A write failure is reported to the page with the exception
                                    // message, JSON-escaped.
                                    result = "{\"saved\":false,\"error\":" + Json("couldn't save there (" + e.Message + ")") + "}";
                                }
                            }
                        }
                    }
                });
                t.SetApartmentState(ApartmentState.STA);
                t.Start();
                t.Join();
                return result;
            }
        }

        /// <summary>
        /// Written only by a save thread while SaveLock is held.
        /// </summary>
        static string lastFolder;

        /// <summary>
        /// Removes every invalid file-name character, which includes path separators, so no folder
        /// parts remain. For example "a/b:c.mp3" becomes "abc.mp3". Empty or blank names become
        /// "song.mp3".
        /// </summary>
        static string SafeFileName(string name)
        {
            if (string.IsNullOrEmpty(name)) name = "song.mp3";
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c.ToString(), "");
            name = name.Trim();
            return name.Length > 0 ? name : "song.mp3";
        }

        static string Json(string s)
        {
            StringBuilder o = new StringBuilder("\"");
            foreach (char c in s ?? "")
            {
                if (c == '"' || c == '\\') o.Append('\\').Append(c);
                else if (c < 0x20) o.Append("\\u").Append(((int)c).ToString("x4"));
                else o.Append(c);
            }
            return o.Append('"').ToString();
        }
    }
}
