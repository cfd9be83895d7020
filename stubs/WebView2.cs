// Stand-in for the WebView2 browser engine (NuGet Microsoft.Web.WebView2), whose engine runs only on
// Windows: builds elsewhere compile this in its place. A plain control with only the members Janela
// uses. It runs no script: what a page would do is handed to it by tests through the members marked
// "lado da pagina".
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core {
  public class CoreWebView2Environment {
    // Makes the user data folder as the engine does, and fails as it does when it cannot be made.
    public static Task<CoreWebView2Environment> CreateAsync(string pastaNavegador, string pastaDados, object opcoes) {
      Directory.CreateDirectory(pastaDados); return Task.FromResult(new CoreWebView2Environment());
    }
  }
  public class CoreWebView2Settings {
    public bool AreDefaultContextMenusEnabled = true, IsStatusBarEnabled = true, IsZoomControlEnabled = true,
      AreBrowserAcceleratorKeysEnabled = true, IsPasswordAutosaveEnabled, IsGeneralAutofillEnabled = true,
      IsSwipeNavigationEnabled = true, AreDevToolsEnabled = true;
  }
  public class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
    internal string msg;
    public string TryGetWebMessageAsString() { return msg; }
  }
  public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public string Uri { get; internal set; } public bool Handled { get; set; } }
  public class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri { get; internal set; } public bool Cancel { get; set; } }
  public class CoreWebView2NavigationCompletedEventArgs : EventArgs { }

  public class CoreWebView2 {
    readonly Microsoft.Web.WebView2.WinForms.WebView2 controle;
    internal CoreWebView2(Microsoft.Web.WebView2.WinForms.WebView2 c) { controle = c; }
    public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

    // What the page received (lado da pagina).
    public readonly List<string> EnviadasAPagina = new List<string>();
    public void PostWebMessageAsString(string s) { EnviadasAPagina.Add(s); }
    // A script with no value gives "null", as in the engine.
    public Task<string> ExecuteScriptAsync(string script) { return Task.FromResult(controle.RespostaDoScript ?? "null"); }

    // Later, as in the engine: loads the document over HTTP and shows its text, with the engine's events around it.
    public void Navigate(string uri) { controle.BeginInvoke(new Action(() => Carregar(uri))); }
    void Carregar(string uri) {
      var ini = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
      NavigationStarting?.Invoke(this, ini);
      if (ini.Cancel) return;
      string html;
      try { using (var c = new WebClient { Encoding = Encoding.UTF8 }) html = c.DownloadString(uri); }
      catch (WebException e) { html = e.Message; }
      controle.Text = Regex.Replace(Regex.Replace(html, "<(script|style|head)[\\s\\S]*?</\\1>", ""), "<[^>]*>|\\s+", " ").Trim();
      controle.Invalidate();
      NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs());
    }

    // Lado da pagina: a message the page posts, and a window it opens.
    public void PaginaEnvia(string msg) { WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { msg = msg }); }
    public CoreWebView2NewWindowRequestedEventArgs PaginaAbre(string uri) {
      var ev = new CoreWebView2NewWindowRequestedEventArgs { Uri = uri }; NewWindowRequested?.Invoke(this, ev); return ev;
    }
  }
}

namespace Microsoft.Web.WebView2.WinForms {
  public class WebView2 : Control {
    public CoreWebView2 CoreWebView2 { get; private set; }
    public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }
    // Lado da pagina: what the page's script answers to ExecuteScriptAsync; it is set before the page loads.
    public string RespostaDoScript;
    public Task EnsureCoreWebView2Async(CoreWebView2Environment env) { CoreWebView2 = new CoreWebView2(this); return Task.FromResult(0); }
    protected override void OnPaint(PaintEventArgs e) { e.Graphics.DrawString(Text, Font, Brushes.White, ClientRectangle); }
  }
}
