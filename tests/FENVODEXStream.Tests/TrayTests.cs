/*
 * Runs the tray program end to end. Each test gets its own temporary data folder, handed over
 * through the FENVODEX_DATA_DIR environment variable, and runs either the assembly's entry point
 * or a Tray built directly on one shared STA UI thread. Tests observe the program by reading its
 * private fields through reflection, marshalled onto the tray's dispatcher form. Later launches
 * run the entry point on threads of their own to exercise the second-instance handoff and --stop.
 * Dispose ends whatever is still running, waits for each queued program to finish and then deletes
 * the folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class TrayTests : IDisposable {
    /// <summary>
    /// Status text the tray shows once its server child is up; several tests wait for exactly this
    /// string.
    /// </summary>
    const string Running = "Server is running";
    /// <summary>
    /// xUnit makes a new class instance for each test, so each test writes into a folder of its
    /// own.
    /// </summary>
    readonly string data = Path.Combine(Path.GetTempPath(), "fenvodex-test-" + Guid.NewGuid().ToString("N"));
    // WinForms under Mono quits only the message loops of the thread that made its first window, so every program of
    // these tests runs its message loop on one UI thread, one program after the other, as a process has one UI thread.
    static readonly BlockingCollection<Action> programs = new BlockingCollection<Action>();
    /// <summary>
    /// One event per program this test queued, set when that program returns or throws; Dispose
    /// waits on each of them.
    /// </summary>
    readonly List<ManualResetEventSlim> ended = new List<ManualResetEventSlim>();
    Tray tray;
    ManualResetEventSlim trayEnded;

    static TrayTests() {
        // A throwing program is swallowed here so the shared thread keeps serving later tests;
        // RunProgram's finally still sets its end event. Being a background thread, it does not
        // keep the test process alive.
        Thread ui = new Thread(() => { foreach (Action program in programs.GetConsumingEnumerable()) try { program(); } catch (Exception) {} }) { IsBackground = true };
        // WinForms windows and the message loop need a single-threaded apartment.
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
    }

    public TrayTests() {
        Directory.CreateDirectory(data);
        // Process-wide, so it only works because test parallelization is off; the later checks
        // expect the program to write its log and settings profile under this folder.
        Environment.SetEnvironmentVariable("FENVODEX_DATA_DIR", data);
    }

    public void Dispose() {
        // Only a tray from StartTray that is still running is ended, and ExitThread is sent
        // through the dispatcher so it runs on the UI thread that owns the loop.
        if (trayEnded != null && !trayEnded.IsSet) OnUi(tray.ExitThread);
        // Ends any instance started through the entry point, as
        // StopEndsTheRunningInstanceAndItsServer shows --stop does.
        Launch("--stop");
        // Each wait is capped at 20 s and its result ignored, so cleanup always reaches the folder
        // delete.
        foreach (ManualResetEventSlim end in ended) end.Wait(20000);
        // An IOException, for example from a file still held open, leaves the folder behind rather
        // than failing the test.
        try { Directory.Delete(data, true); } catch (IOException) {}
    }

    ManualResetEventSlim RunProgram(Action program, string culture = "en-US") {
        ManualResetEventSlim end = new ManualResetEventSlim();
        ended.Add(end);
        programs.Add(() => {
            // Set on the UI thread before the program starts, so the menu is built in the
            // requested language.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(culture);
            try { program(); } finally { end.Set(); }
        });
        return end;
    }

    // The program's own entry point, Program.Main: a first instance runs its message loop on the UI thread...
    ManualResetEventSlim Main(params string[] args) {
        // Main takes a single string[] parameter, so the whole args array is wrapped as one
        // element of the object array.
        return RunProgram(() => typeof(Tray).Assembly.EntryPoint.Invoke(null, new object[] { args }));
    }

    // ...and a later launch, which opens no window, on a thread of its own; true when it returns within 25 s.
    static bool Launch(params string[] args) {
        // Runs off the UI thread, which may be blocked in the first instance's message loop.
        Thread launch = new Thread(() => typeof(Tray).Assembly.EntryPoint.Invoke(null, new object[] { args }));
        launch.Start();
        return launch.Join(25000);
    }

    // The Tray as Program.Main builds and runs it.
    void StartTray(string culture = "en-US") {
        Tray built = null;
        // built is assigned before Application.Run blocks, so the test thread can pick up the tray
        // while its loop runs; the using disposes the tray once the loop ends.
        trayEnded = RunProgram(() => { using (Tray running = new Tray(data, Guid.NewGuid().ToString("N"), false)) { built = running; Application.Run(running); } }, culture);
        Assert.True(WaitFor(() => built != null));
        tray = built;
    }

    /// <summary>
    /// Polls every 50 ms and returns false on timeout instead of throwing, so a short wait wrapped
    /// in Assert.False can check that something did not happen.
    /// </summary>
    static bool WaitFor(Func<bool> condition, double seconds = 20) {
        Stopwatch clock = Stopwatch.StartNew();
        while (!condition()) {
            if (clock.Elapsed.TotalSeconds > seconds) return false;
            Thread.Sleep(50);
        }
        return true;
    }

    static object Get(object owner, string field) {
        return owner.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
    }

    static object Call(object owner, string method, params object[] args) {
        return owner.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(owner, args);
    }

    /// <summary>
    /// Control.Invoke runs the delegate on the UI thread and returns its result, so tray controls
    /// are only touched on the thread that owns them.
    /// </summary>
    T Ui<T>(Func<T> read) { return (T)((Form)Get(tray, "dispatcher")).Invoke(read); }
    void OnUi(Action action) { ((Form)Get(tray, "dispatcher")).Invoke(action); }
    string Status() { return Ui(() => ((ToolStripItem)Get(tray, "status")).Text); }
    /// <summary>
    /// 0 whenever the child field holds no Process.
    /// </summary>
    int Pid() { return Ui(() => Get(tray, "child") is Process child ? child.Id : 0); }
    /// <summary>
    /// A separator item shows up here as an empty string.
    /// </summary>
    string[] Menu() { return Ui(() => ((NotifyIcon)Get(tray, "icon")).ContextMenuStrip.Items.Cast<ToolStripItem>().Select(item => item.Text).ToArray()); }
    /// <summary>
    /// First throws if no item has that text, which fails the test.
    /// </summary>
    void Click(string item) { OnUi(() => ((NotifyIcon)Get(tray, "icon")).ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == item).PerformClick()); }

    // This test's settings window, once shown.
    SettingsWindow Window() {
        // Matching the profile path against this test's folder keeps windows left by other tests
        // out; a closed-but-hidden window is not counted.
        return Application.OpenForms.OfType<SettingsWindow>().FirstOrDefault(w => !w.IsDisposed && w.Visible && ((string)Get(w, "profile")).StartsWith(data));
    }

    // The tray that an entry point started, found through its settings window.
    void TrayOfWindow() {
        Assert.True(WaitFor(() => Window() != null));
        // The window's openExternal delegate is bound to the tray that made it, so its Target
        // gives that tray back.
        tray = (Tray)((Delegate)Get(Window(), "openExternal")).Target;
    }

    string Page(SettingsWindow window) { return Ui(() => ((Control)Get(window, "view")).Controls.OfType<TextBox>().Single().Text); }

    string Log() {
        string file = Path.Combine(data, "server.log");
        if (!File.Exists(file)) return "";
        // FileShare.ReadWrite lets this read succeed while the program still holds the log open
        // for writing.
        using (StreamReader reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))) return reader.ReadToEnd();
    }

    static bool Exited(int pid) {
        // GetProcessById throws ArgumentException when no process has that id, which counts as
        // exited.
        try { using (Process process = Process.GetProcessById(pid)) return process.HasExited; } catch (ArgumentException) { return true; }
    }

    [Fact]
    public void MenuSpeaksTheUiLanguageElseEnglish() {
        StartTray("sv-SE");
        // The first menu item is left out of the comparison.
        Assert.Equal(new[] { "Öppna inställningar", "Öppna streamingappen", "", "Starta om servern", "Avsluta servern" }, Menu().Skip(1));
        OnUi(tray.ExitThread);
        Assert.True(trayEnded.Wait(20000));
        // German is expected to fall back to the English texts.
        StartTray("de-DE");
        Assert.Equal(new[] { "Open settings", "Open streaming app", "", "Restart server", "Quit server" }, Menu().Skip(1));
    }

    [Fact]
    public void StartRunsTheServer() {
        Main();
        TrayOfWindow();
        Assert.Equal(Running, Status());
    }

    [Fact]
    public void SecondLaunchOpensTheRunningInstancesSettings() {
        // --background starts without a window; the log line shows that the server is up.
        ManualResetEventSlim first = Main("--background");
        Assert.True(WaitFor(() => Log().Contains("listening on")));
        Assert.True(Launch("--background"));
        // A second --background launch returns within 25 s yet shows no window within 1 s.
        Assert.False(WaitFor(() => Window() != null, 1));
        // A plain launch then makes the running instance show its settings, while the first Main
        // keeps running.
        Assert.True(Launch());
        TrayOfWindow();
        Assert.False(first.IsSet);
    }

    [Fact]
    public void StopEndsTheRunningInstanceAndItsServer() {
        ManualResetEventSlim first = Main();
        TrayOfWindow();
        int pid = Pid();
        Assert.True(Launch("--stop"));
        // --stop makes the first instance's Main return within 5 s and takes its server child down
        // with it.
        Assert.True(first.Wait(5000));
        Assert.True(Exited(pid));
    }

    [Fact]
    public void RestartReplacesTheServer() {
        StartTray();
        Assert.True(WaitFor(() => Status() == Running));
        int first = Pid();
        Click("Restart server");
        Assert.True(WaitFor(() => Pid() != first && Status() == Running));
        Assert.True(Exited(first));
    }

    [Fact]
    public void QuitEndsTheTrayAndTheServer() {
        StartTray();
        Assert.True(WaitFor(() => Status() == Running));
        int pid = Pid();
        Click("Quit server");
        Assert.True(trayEnded.Wait(20000));
        Assert.True(Exited(pid));
    }

    [Fact]
    public void DeadServerIsRestartedThreeTimes() {
        StartTray();
        int pid = 0;
        // Four kills: the first server plus three restarts. After the fourth kill no restart is
        // left, so the status becomes "Server stopped". pid starts at 0, so the first wait only
        // needs some child to exist.
        for (int start = 1; start <= 4; start++) {
            Assert.True(WaitFor(() => Pid() != pid && Status() == Running));
            pid = Pid();
            using (Process child = Process.GetProcessById(pid)) child.Kill();
        }
        Assert.True(WaitFor(() => Status() == "Server stopped"));
    }

    [Fact]
    public void ServerErrorsGoToTheLogAfterAFullOneIsMoved() {
        // 1048577 bytes is one byte over 1 MiB; the tray is expected to move this file to
        // server-*.log unchanged and start a fresh log.
        File.WriteAllBytes(Path.Combine(data, "server.log"), new byte[1048577]);
        StartTray();
        Assert.True(WaitFor(() => Log().Contains("listening on")));
        // Each log line starts with a timestamp to the second; the server listens on loopback
        // under /server.
        Assert.Matches(new Regex(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d listening on http://127\.0\.0\.1:\d+/server$", RegexOptions.Multiline), Log());
        Assert.Equal(1048577, new FileInfo(Directory.GetFiles(data, "server-*.log").Single()).Length);
    }

    [Fact]
    public void SettingsWindowShowsTheServerPageAndOnlyHides() {
        StartTray();
        Assert.True(WaitFor(() => Status() == Running));
        Click("Open settings");
        Assert.True(WaitFor(() => Window() != null && Page(Window()).Contains(data) && Log().Contains("GET /server")));
        SettingsWindow window = Window();
        // Closing only hides the window: Window() skips it as invisible, and reopening shows the
        // same instance.
        OnUi(window.Close);
        Assert.Null(Window());
        Click("Open settings");
        Assert.Same(window, Window());
    }

    [Fact]
    public void OpenWindowFollowsARestartedServer() {
        StartTray();
        Assert.True(WaitFor(() => Status() == Running));
        Click("Open settings");
        Assert.True(WaitFor(() => Window() != null && Page(Window()).Contains(data)));
        Click("Restart server");
        // After the restart, the open window loads the page again, giving a second GET /server,
        // and its address follows the tray's new url.
        Assert.True(WaitFor(() => Regex.Matches(Log(), "GET /server").Count == 2));
        Assert.Equal(Ui(() => Get(tray, "url")), Get(Window(), "address"));
    }

    [Fact]
    public void BrowsingRulesKeepThePageLocalAndSendOnlyTheAppsSitesOut() {
        StartTray();
        Assert.True(WaitFor(() => Status() == Running));
        string url = Ui(() => (string)Get(tray, "url"));
        List<string> launched = new List<string>();
        // The window is built on the UI thread with launched.Add as its external opener, so
        // outgoing addresses are recorded instead of opened.
        SettingsWindow window = Ui(() => new SettingsWindow(data, launched.Add));
        try {
            OnUi(() => window.Open(url));
            Assert.True(WaitFor(() => Page(window).Contains(data)));
            OnUi(() => {
                // Each link's LinkClicked is raised through the protected OnLinkClicked with that
                // link's first Link.
                foreach (LinkLabel link in ((Control)Get(window, "view")).Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<LinkLabel>().ToList())
                    typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
            });
            // Both links on the page went out, and the page itself stayed loaded.
            Assert.Equal(new[] { "https://app.dcostream.example/", "https://dcostream.example/" }, launched);
            Assert.Contains(data, Page(window));
            launched.Clear();
            foreach (string address in new[] { "https://dcostream.example/news", "https://app.dcostream.example/", "https://other.example/", "http://dcostream.example/", "https://dcostream.example:8443/" })
                OnUi(() => Call(window, "External", address));
            // Only https addresses on dcostream.example or app.dcostream.example at the default
            // port go out; another host, plain http or port 8443 are dropped.
            Assert.Equal(new[] { "https://dcostream.example/news", "https://app.dcostream.example/" }, launched);
            Assert.True((bool)Call(window, "LocalPage", url + "?tab=network"));
            // The server's own url counts as local even with a query, but the same url on the next
            // port does not.
            Assert.False((bool)Call(window, "LocalPage", new UriBuilder(url) { Port = new Uri(url).Port + 1 }.Uri.AbsoluteUri));
        } finally {
            // Runs in finally, so the window is shut down even when an assertion fails.
            OnUi(window.Shutdown);
        }
    }
}
