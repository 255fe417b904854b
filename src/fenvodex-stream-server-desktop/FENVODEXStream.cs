/*
 * Keeps one local server child process per data directory running from a system-tray icon and
 * shows its settings page in an embedded WebView2 window. Main hashes the data directory into a
 * key that names a mutex and two events, so later launches can ask the running instance to open
 * its window or to stop. Tray polls those events, starts node with desktop-host.mjs, learns the
 * server URL from JSON lines on standard output and writes standard error to server.log. It
 * restarts the child after it exits, with a limit. SettingsWindow hides instead of closing, keeps
 * navigation on the server's origin and passes only a few outside links to the default browser.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

static class Program {
    [STAThread]
    static void Main(string[] args) {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        string data = Environment.GetEnvironmentVariable("FENVODEX_DATA_DIR") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FENVODEX Stream", "Server");
        Directory.CreateDirectory(data);
        string key;
        // The full path is lowercased before hashing, so paths that differ only in case share one
        // mutex and one pair of events; the key is the first 24 hex characters of the SHA-256
        // digest.
        using (SHA256 sha = SHA256.Create()) key = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(data).ToLowerInvariant()))).Replace("-", "").Substring(0, 24);
        bool created;
        // The mutex starts out owned only when this call creates it; created is false while
        // another instance holds it.
        using (Mutex single = new Mutex(true, "Local\\FENVODEXStream-" + key, out created)) {
            // With --stop, the running instance is signalled and then given up to 20 seconds to
            // release the mutex, which it does after Application.Run returns.
            // AbandonedMutexException still grants ownership, so ReleaseMutex below is valid on
            // that path too.
            if (Array.IndexOf(args, "--stop") >= 0) {
                Signal("Local\\FENVODEXStop-" + key);
                if (!created) {
                    try {
                        if (!single.WaitOne(20000)) Environment.Exit(1);
                    } catch (AbandonedMutexException) {}
                }
                single.ReleaseMutex();
                return;
            }
            // A second launch passes an open request to the running instance, unless --background
            // asks for a silent start.
            if (!created) {
                if (Array.IndexOf(args, "--background") < 0) Signal("Local\\FENVODEXOpen-" + key);
                return;
            }
            try {
                // Without --background, the Tray opens the settings window as soon as the server
                // reports its URL.
                using (Tray tray = new Tray(data, key, Array.IndexOf(args, "--background") < 0)) Application.Run(tray);
            } finally { single.ReleaseMutex(); }
        }
    }
    /// <summary>
    /// When no instance has created the event, the open fails and there is nothing to signal, so
    /// the exception is swallowed.
    /// </summary>
    static void Signal(string name) {
        try { using (EventWaitHandle h = EventWaitHandle.OpenExisting(name)) h.Set(); }
        catch (WaitHandleCannotBeOpenedException) {}
    }
}

/// <summary>
/// An ApplicationContext with no main form, so the message loop runs until ExitThread is called
/// from the menu or from a stop signal.
/// </summary>
sealed class Tray : ApplicationContext {
    readonly NotifyIcon icon = new NotifyIcon();
    /// <summary>
    /// A hidden form used only as a BeginInvoke target, so process events raised on pool threads
    /// run on the UI thread.
    /// </summary>
    readonly Form dispatcher = new Form();
    readonly EventWaitHandle openEvent;
    readonly EventWaitHandle stopEvent;
    readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
    readonly string data;
    readonly string language;
    SettingsWindow settings;
    readonly ToolStripMenuItem status;
    readonly ToolStripMenuItem restart;
    /// <summary>
    /// The process currently in use; callbacks compare against it so that events from a replaced or
    /// stopped process are ignored.
    /// </summary>
    Process child;
    string url;
    bool openPending;
    bool stopping;
    /// <summary>
    /// Counts child exits since construction or since the last manual restart; it is not reset when
    /// a start succeeds.
    /// </summary>
    int retries;
    public Tray(string dataDir, string key, bool open) {
        data = dataDir;
        language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        openPending = open;
        // Reading Handle creates the window handle, which BeginInvoke needs before the form has
        // ever been shown.
        IntPtr handle = dispatcher.Handle;
        // Both events reset automatically, so each WaitOne(0) in the timer consumes one signal.
        openEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\FENVODEXOpen-" + key);
        stopEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\FENVODEXStop-" + key);
        ContextMenuStrip menu = new ContextMenuStrip { BackColor = Color.FromArgb(18, 26, 41), ForeColor = Color.FromArgb(224, 232, 245), ShowImageMargin = false };
        status = new ToolStripMenuItem(T("Startar servern…", "Starting server…", "Starter serveren…", "Starter serveren…", "Palvelin käynnistyy…", "Ræsi þjóninn…")) { Enabled = false };
        menu.Items.Add(status);
        menu.Items.Add(T("Öppna inställningar", "Open settings", "Åpne innstillinger", "Åbn indstillinger", "Avaa asetukset", "Opna stillingar"), null, delegate { Open(); });
        menu.Items.Add(T("Öppna streamingappen", "Open streaming app", "Åpne strømmeappen", "Åbn streamingappen", "Avaa suoratoistosovellus", "Opna streymisforritið"), null, delegate { Launch("https://app.dcostream.example/"); });
        menu.Items.Add(new ToolStripSeparator());
        restart = new ToolStripMenuItem(T("Starta om servern", "Restart server", "Start serveren på nytt", "Genstart serveren", "Käynnistä palvelin uudelleen", "Endurræsa þjóninn"), null, delegate { StopChild(); retries = 0; Start(); });
        menu.Items.Add(restart);
        menu.Items.Add(T("Avsluta servern", "Quit server", "Avslutt serveren", "Afslut serveren", "Sulje palvelin", "Loka þjóninum"), null, delegate { ExitThread(); });
        icon.Icon = new Icon(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fenvodex.ico"));
        icon.Text = "FENVODEX Stream Server";
        icon.ContextMenuStrip = menu;
        icon.Visible = true;
        icon.DoubleClick += delegate { Open(); };
        timer.Interval = 500;
        // The events are polled every 500 ms on the UI thread, and a pending stop takes precedence
        // over a pending open in the same tick.
        timer.Tick += delegate {
            if (stopEvent.WaitOne(0)) ExitThread();
            else if (openEvent.WaitOne(0)) Open();
        };
        timer.Start();
        Start();
    }
    string T(string sv, string en, string nb, string da, string fi, string isl) {
        // The Norwegian codes nb, no and nn share one text, and any language not listed falls back
        // to English.
        switch (language) { case "sv": return sv; case "nb": case "no": case "nn": return nb; case "da": return da; case "fi": return fi; case "is": return isl; default: return en; }
    }
    /// <summary>
    /// After shutdown has begun, or once the dispatcher is disposed, queued UI work is dropped.
    /// </summary>
    void OnUi(Action action) {
        if (!stopping && !dispatcher.IsDisposed) {
            try { dispatcher.BeginInvoke(action); } catch (InvalidOperationException) {}
        }
    }
    void Start() {
        if (stopping) return;
        // Clearing url makes Open wait for the new process's URL instead of using the old one.
        url = null;
        status.Text = T("Startar servern…", "Starting server…", "Starter serveren…", "Starter serveren…", "Palvelin käynnistyy…", "Ræsi þjóninn…");
        // Standard input is redirected so StopChild can send the stop line; the script path is
        // quoted to allow spaces.
        ProcessStartInfo info = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtime", "node.exe"), "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "desktop-host.mjs") + "\"") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory };
        info.EnvironmentVariables["FENVODEX_DATA_DIR"] = data;
        Process process = new Process { StartInfo = info, EnableRaisingEvents = true };
        child = process;
        process.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) {
            if (string.IsNullOrEmpty(e.Data)) return;
            try {
                // Each output line is read as a JSON object; lines that fail to parse or carry a
                // non-string url throw and are ignored.
                Dictionary<string, object> message = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(e.Data);
                if (message.ContainsKey("url")) {
                    Uri candidate = new Uri((string)message["url"]);
                    if (candidate.Scheme != "http" || candidate.Host != "127.0.0.1" || candidate.AbsolutePath != "/server") return;
                    OnUi(delegate {
                        if (!ReferenceEquals(child, process)) return;
                        url = candidate.AbsoluteUri;
                        status.Text = T("Servern körs", "Server is running", "Serveren kjører", "Serveren kører", "Palvelin on käynnissä", "Þjónninn er í gangi");
                        if (settings != null) settings.ServerReady(url);
                        if (openPending) { openPending = false; Open(); }
                    });
                }
            } catch (Exception) {}
        };
        process.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) {
            if (!string.IsNullOrEmpty(e.Data)) {
                try {
                    // The data string serves as a lock object, so concurrent error lines do not
                    // interleave during rotation or appending.
                    lock (data) {
                        string file = Path.Combine(data, "server.log");
                        // Once the log grows past 1 MiB, it is renamed with a UTC-ticks suffix and
                        // the append below starts a new file.
                        if (File.Exists(file) && new FileInfo(file).Length > 1048576) File.Move(file, Path.Combine(data, "server-" + DateTime.UtcNow.Ticks + ".log"));
                        File.AppendAllText(file, DateTime.UtcNow.ToString("s") + " " + e.Data + Environment.NewLine);
                    }
                } catch (IOException) {}
            }
        };
        process.Exited += delegate {
            OnUi(delegate {
                if (!ReferenceEquals(child, process)) return;
                url = null;
                status.Text = T("Servern är stoppad", "Server stopped", "Serveren er stoppet", "Serveren er stoppet", "Palvelin on pysäytetty", "Þjónninn er stöðvaður");
                // Starting from zero, exits one to three each trigger a restart, and the fourth
                // shows the balloon and leaves the server down until Restart server resets the
                // count.
                if (++retries <= 3) {
                    child = null;
                    process.Dispose();
                    Start();
                } else {
                    icon.ShowBalloonTip(7000, "FENVODEX Stream", T("Servern kunde inte startas. Försök starta om via menyn.", "Server could not start. Try restarting from the menu.", "Serveren kunne ikke starte. Prøv å starte på nytt fra menyen.", "Serveren kunne ikke starte. Prøv at genstarte fra menuen.", "Palvelin ei käynnistynyt. Yritä käynnistää se uudelleen valikosta.", "Ekki tókst að ræsa þjóninn. Prófaðu að endurræsa í valmyndinni."), ToolTipIcon.Error);
                }
            });
        };
        try {
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        } catch (Exception) {
            child = null;
            process.Dispose();
            status.Text = T("Kunde inte starta", "Unable to start", "Kunne ikke starte", "Kunne ikke starte", "Käynnistys epäonnistui", "Tókst ekki að ræsa");
        }
    }
    void Open() {
        // The request is remembered and carried out by the output handler once the server's URL
        // arrives.
        if (url == null) { openPending = true; return; }
        // The window is rebuilt if it has been disposed, for example after initialization failed
        // and the form was later closed.
        if (settings == null || settings.IsDisposed) settings = new SettingsWindow(data, Launch);
        settings.Open(url);
    }
    void Launch(string address) {
        try { Process.Start(new ProcessStartInfo(address) { UseShellExecute = true }); } catch (Exception) {}
    }
    void StopChild() {
        // Clearing child before the process exits makes the Exited handler's guard skip this exit,
        // so a deliberate stop never triggers a restart.
        Process process = child;
        child = null;
        url = null;
        if (process == null) return;
        try {
            if (!process.HasExited) {
                // A graceful stop: the line is sent and input is closed, with a kill after 12
                // seconds if the process is still running. Pipe and state errors mean it has
                // already gone.
                process.StandardInput.WriteLine("stop");
                process.StandardInput.Close();
                if (!process.WaitForExit(12000)) process.Kill();
            }
        } catch (InvalidOperationException) {
        } catch (IOException) {
        } finally {
            process.Dispose();
        }
    }
    protected override void ExitThreadCore() {
        // Setting stopping first makes OnUi drop queued callbacks and makes Start refuse to run,
        // so no new child appears while teardown proceeds.
        stopping = true;
        timer.Stop();
        if (settings != null) settings.Shutdown();
        StopChild();
        // The icon is hidden before disposal so it does not remain in the notification area.
        icon.Visible = false;
        icon.Dispose();
        openEvent.Dispose();
        stopEvent.Dispose();
        dispatcher.Dispose();
        base.ExitThreadCore();
    }
}

sealed class SettingsWindow : Form {
    readonly WebView2 view;
    readonly Label message;
    readonly Button retry;
    /// <summary>
    /// The WebView2 user-data folder, kept under the server's data directory.
    /// </summary>
    readonly string profile;
    readonly Action<string> openExternal;
    string address;
    /// <summary>
    /// initializing prevents overlapping asynchronous setups, such as a double click on Retry;
    /// ready is set only after the core is fully configured.
    /// </summary>
    bool initializing;
    bool ready;
    bool exiting;
    public SettingsWindow(string data, Action<string> external) {
        Text = "FENVODEX Stream Server";
        Icon = new Icon(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fenvodex.ico"));
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1120, 780);
        MinimumSize = new Size(720, 540);
        BackColor = Color.FromArgb(10, 14, 20);
        ForeColor = Color.White;
        profile = Path.Combine(data, "DesktopProfile");
        openExternal = external;
        message = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Text = "FENVODEX Stream Server…", Font = new Font("Segoe UI", 12) };
        retry = new Button { Dock = DockStyle.Bottom, Height = 44, Text = "Försök igen / Retry", Visible = false };
        retry.Click += delegate { Initialize(); };
        view = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = BackColor, Visible = false };
        Controls.Add(view);
        Controls.Add(message);
        Controls.Add(retry);
        // Closing by the user only hides the window, which keeps the browser alive; Shutdown sets
        // exiting so the close goes through.
        FormClosing += delegate(object s, FormClosingEventArgs e) {
            if (!exiting && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); }
        };
    }
    public void Open(string url) {
        bool changed = address != url;
        address = url;
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
        // Before the browser is ready, Initialize navigates to the stored address once it
        // finishes.
        if (ready) { if (changed) view.CoreWebView2.Navigate(address); }
        else Initialize();
    }
    public void ServerReady(string url) {
        bool changed = address != url;
        address = url;
        // While the window is hidden or not yet initialized, the new address is only stored for
        // later use.
        if (ready && changed) view.CoreWebView2.Navigate(address);
    }
    bool LocalPage(string value) {
        Uri candidate, origin;
        return Uri.TryCreate(value, UriKind.Absolute, out candidate) && Uri.TryCreate(address, UriKind.Absolute, out origin) && candidate.Scheme == origin.Scheme && candidate.Host == origin.Host && candidate.Port == origin.Port;
    }
    void External(string value) {
        Uri uri;
        // Anything other than https on the default port to these two hosts is dropped without a
        // message.
        if (Uri.TryCreate(value, UriKind.Absolute, out uri) && uri.Scheme == "https" && uri.IsDefaultPort && (uri.Host == "dcostream.example" || uri.Host == "app.dcostream.example")) openExternal(uri.AbsoluteUri);
    }
    /// <summary>
    /// async void, so every exception is caught here; the IsDisposed checks after each await stop
    /// work on a form that was disposed while waiting.
    /// </summary>
    async void Initialize() {
        if (initializing || ready || IsDisposed) return;
        initializing = true;
        retry.Visible = false;
        try {
            // A null browser folder uses the installed WebView2 runtime, and profile is used as
            // the user-data folder.
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, profile);
            if (IsDisposed) return;
            await view.EnsureCoreWebView2Async(environment);
            if (IsDisposed) return;
            CoreWebView2 core = view.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsWebMessageEnabled = false;
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            // Off-origin navigations are cancelled, and only those the user started are passed on
            // to External, which filters them further.
            core.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e) { if (!LocalPage(e.Uri)) { e.Cancel = true; if (e.IsUserInitiated) External(e.Uri); } };
            // New windows are never opened inside the app.
            core.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; if (e.IsUserInitiated) External(e.Uri); };
            core.PermissionRequested += delegate(object s, CoreWebView2PermissionRequestedEventArgs e) { e.State = CoreWebView2PermissionState.Deny; };
            core.DownloadStarting += delegate(object s, CoreWebView2DownloadStartingEventArgs e) { e.Cancel = true; };
            // ready is set before navigating, so later Open and ServerReady calls navigate
            // directly instead of initializing again.
            ready = true;
            message.Visible = false;
            view.Visible = true;
            view.BringToFront();
            core.Navigate(address);
        } catch (Exception ex) {
            if (IsDisposed) return;
            // The error text comes only in Swedish or English.
            message.Text = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "sv" ? "Inställningsfönstret kunde inte starta.\nInstallera om FENVODEX Stream Server om problemet kvarstår." : "The settings window could not start.\nReinstall FENVODEX Stream Server if the problem persists.";
            retry.Visible = true;
            // Only the exception type name is logged, to desktop.log in the data directory, which
            // is the profile folder's parent.
            try { File.AppendAllText(Path.Combine(Path.GetDirectoryName(profile), "desktop.log"), DateTime.UtcNow.ToString("s") + " " + ex.GetType().Name + Environment.NewLine); } catch (IOException) {}
        } finally {
            initializing = false;
        }
    }
    /// <summary>
    /// exiting lets the close pass the hide-on-close handler, so the form and its browser are
    /// actually disposed.
    /// </summary>
    public void Shutdown() { exiting = true; Close(); Dispose(); }
}
