// Stand-in for Microsoft.Web.WebView2 (Edge's WebView2 control) off Windows, where Edge's WebView2 runtime is missing.
// Only the members that FENVODEXStream.cs uses. It shows a page plainly: its text, read-only, and each link as a
// LinkLabel. It runs no script, asks for no permission and starts no download.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core {
    public sealed class CoreWebView2Environment {
        CoreWebView2Environment() {}
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder) {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    /// <summary>
    /// These settings have no effect in this stub and all start false, unlike WebView2, where most
    /// of them start true and change how pages behave.
    /// </summary>
    public sealed class CoreWebView2Settings {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsWebMessageEnabled { get; set; }
        public bool AreHostObjectsAllowed { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs {
        internal CoreWebView2NavigationStartingEventArgs(string uri, bool userInitiated) { Uri = uri; IsUserInitiated = userInitiated; }
        public string Uri { get; }
        public bool IsUserInitiated { get; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
        /// <summary>
        /// Always true here, unlike WebView2, which reports whether a user gesture caused the
        /// request.
        /// </summary>
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; IsUserInitiated = true; }
        public string Uri { get; }
        public bool IsUserInitiated { get; }
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs {
        public CoreWebView2PermissionState State { get; set; }
    }

    public sealed class CoreWebView2DownloadStartingEventArgs : EventArgs {
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2 {
        readonly WinForms.WebView2 view;
        internal CoreWebView2(WinForms.WebView2 owner) { view = owner; }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
#pragma warning disable 67 // no permission is asked and no download started here
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
#pragma warning restore 67
        public void Navigate(string uri) { Go(uri, false); }
        void Go(string uri, bool userInitiated) {
            CoreWebView2NavigationStartingEventArgs args = new CoreWebView2NavigationStartingEventArgs(uri, userInitiated);
            NavigationStarting?.Invoke(this, args);
            if (!args.Cancel) Load(uri);
        }
        internal void Click(string uri, bool newWindow) {
            if (!newWindow) { Go(uri, true); return; }
            CoreWebView2NewWindowRequestedEventArgs args = new CoreWebView2NewWindowRequestedEventArgs(uri);
            NewWindowRequested?.Invoke(this, args);
            // An unhandled request loads the address in this same view, unlike WebView2, which
            // opens it in a new popup window.
            if (!args.Handled) Load(uri);
        }
        async void Load(string uri) {
            view.Show(uri, WebUtility.HtmlEncode(uri));
            string html;
            try {
                using (WebClient client = new WebClient { Encoding = Encoding.UTF8 }) html = await client.DownloadStringTaskAsync(uri);
            } catch (WebException ex) {
                html = WebUtility.HtmlEncode(uri + ": " + ex.Message);
            }
            if (!view.IsDisposed) view.Show(uri, html);
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms {
    public class WebView2 : Control {
        readonly TextBox text = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None };
        readonly FlowLayoutPanel links = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, BackColor = SystemColors.Window };
        public WebView2() {
            Controls.Add(text);
            Controls.Add(links);
        }
        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }
        public CoreWebView2 CoreWebView2 { get; private set; }
        /// <summary>
        /// The environment argument is ignored and the core is made at once, unlike WebView2, which
        /// builds it from that environment asynchronously.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.CompletedTask;
        }
        internal void Show(string uri, string html) {
            links.Controls.Clear();
            foreach (Match anchor in Regex.Matches(html, "<a\\b([^>]*)>(.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline)) {
                Match href = Regex.Match(anchor.Groups[1].Value, "href\\s*=\\s*\"([^\"]*)\"", RegexOptions.IgnoreCase);
                if (!href.Success) continue;
                string target = new Uri(new Uri(uri), WebUtility.HtmlDecode(href.Groups[1].Value)).AbsoluteUri;
                bool newWindow = Regex.IsMatch(anchor.Groups[1].Value, "target\\s*=\\s*\"_blank\"", RegexOptions.IgnoreCase);
                LinkLabel link = new LinkLabel { AutoSize = true, Text = Plain(anchor.Groups[2].Value) };
                link.LinkClicked += delegate { CoreWebView2.Click(target, newWindow); };
                links.Controls.Add(link);
            }
            text.Text = Plain(Regex.Replace(html, "<(head|script|style)\\b.*?</\\1>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline));
        }
        static string Plain(string html) {
            return string.Join("\r\n", WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", "\n")).Split('\n').Select(line => Regex.Replace(line, "\\s+", " ").Trim()).Where(line => line.Length > 0));
        }
    }
}
