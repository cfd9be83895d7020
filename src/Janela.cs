using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

// Lorravel Launcher — janela com navegador embutido (WebView2) SEM caixa de endereco.
// Sobe o servidor Node (launcher.js) num localhost livre e coloca a interface Lorravel
// Games dentro desta janela. Se o WebView2 nao estiver presente, cai pro Edge em
// modo app.
class Janela : Form {
  // ---- chrome customizado: sem a barra do Windows; a propria interface Lorravel
  //      faz as vezes de barra de titulo (arrastar / maximizar / fechar) ----
  const int WM_NCCALCSIZE = 0x0083, WM_NCHITTEST = 0x0084, WM_NCLBUTTONDOWN = 0x00A1;
  const int HTCAPTION = 2, HTLEFT = 10, HTRIGHT = 11, HTTOP = 12, HTTOPLEFT = 13, HTTOPRIGHT = 14,
            HTBOTTOM = 15, HTBOTTOMLEFT = 16, HTBOTTOMRIGHT = 17, BORDA = 0;
  [DllImport("user32.dll")] static extern bool ReleaseCapture();
  [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int m, IntPtr w, IntPtr l);
  [DllImport("user32.dll")] static extern IntPtr FindWindow(string cls, string title);
  [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr h);
  [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr h, int cmd);
  // DWM: sombra + bordinha de suavizar, sem mudar nada da janela.
  [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int v, int size);
  [StructLayout(LayoutKind.Sequential)] struct MARGINS { public int l, r, t, b; }
  [DllImport("dwmapi.dll")] static extern int DwmExtendFrameIntoClientArea(IntPtr h, ref MARGINS m);

  protected override CreateParams CreateParams { get {
    var cp = base.CreateParams;
    // WS_THICKFRAME keeps native resizing working through the hit-test codes below. The min and
    // max boxes keep the system minimize and maximize behaviour on a window with no border.
    cp.Style |= 0x00040000 /*WS_THICKFRAME*/ | 0x00020000 /*WS_MINIMIZEBOX*/ | 0x00010000 /*WS_MAXIMIZEBOX*/; // sem mexer no WS_CAPTION
    return cp;
  } }

  protected override void OnHandleCreated(EventArgs e) {
    base.OnHandleCreated(e);
    try {
      var mg = new MARGINS { l=0, r=0, t=0, b=0 };
      DwmExtendFrameIntoClientArea(this.Handle, ref mg);
      int round = 2; // DWMWCP_ROUND: cantos arredondados do Windows 11 (ignorado no 10)
      DwmSetWindowAttribute(this.Handle, 33, ref round, 4);
    } catch { }
  }

  // WM_NCCALCSIZE = 0: a janela nao tem mais area de "sistema" (nao desenha a barra),
  // e WM_NCHITTEST transforma as bordas em faixas de redimensionar.
  protected override void WndProc(ref Message m) {
    // With a nonzero wParam, returning 0 makes the whole window rectangle client area, which hides
    // the frame that WS_THICKFRAME would otherwise draw.
    if (m.Msg == WM_NCCALCSIZE && m.WParam != IntPtr.Zero) { m.Result = IntPtr.Zero; return; }
    // Skipped while maximizada, so a maximized window has no resize strips.
    if (m.Msg == WM_NCHITTEST && !maximizada) {
      // bordas arrastaveis: e a unica forma de a janela, agora sem barra propria,
      // mudar de tamanho.
      var p = PointToClient(new Point((short)m.LParam.ToInt64(), (short)(m.LParam.ToInt64() >> 16)));
      int g = 8; // faixa arrastavel na borda
      bool esq = p.X < g, dir = p.X >= ClientSize.Width - g;
      bool cima = p.Y < g, baixo = p.Y >= ClientSize.Height - g;
      // Corners are tested before edges so each 8 px corner square resizes diagonally.
      if (cima && esq) { m.Result = (IntPtr)HTTOPLEFT; return; }
      if (cima && dir) { m.Result = (IntPtr)HTTOPRIGHT; return; }
      if (baixo && esq) { m.Result = (IntPtr)HTBOTTOMLEFT; return; }
      if (baixo && dir) { m.Result = (IntPtr)HTBOTTOMRIGHT; return; }
      if (esq) { m.Result = (IntPtr)HTLEFT; return; }
      if (dir) { m.Result = (IntPtr)HTRIGHT; return; }
      if (cima) { m.Result = (IntPtr)HTTOP; return; }
      if (baixo) { m.Result = (IntPtr)HTBOTTOM; return; }
    }
    base.WndProc(ref m);
  }

  WebView2 wv;
  Process servidor;
  int porta;
  bool maximizada, fechando, verificadoHumano;
  int reinicios;                      // anti-loop de reinicio do servidor
  DateTime janelaReinicio = DateTime.Now;
  Rectangle normal;
  Splash splash;                       // tela de carregamento (some quando a loja aparece)
  readonly string baseDir = AppDomain.CurrentDomain.BaseDirectory;

  public Janela() {
    Text = "Lorravel Launcher";
    this.FormBorderStyle = FormBorderStyle.None; // sem barra nativa; a barra vem da interface Lorravel
    BackColor = Color.FromArgb(58, 46, 14);          // caixa escura e quente, nunca azul
    StartPosition = FormStartPosition.CenterScreen;
    ClientSize = new Size(1180, 760);
    MinimumSize = new Size(940, 620);
    Padding = new Padding(0);       // sem moldura: a interface Lorravel avisa do "maximizada" e preenche 100%
    DoubleBuffered = true;
    try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
    wv = new WebView2(); wv.Dock = DockStyle.Fill;
    wv.DefaultBackgroundColor = Color.FromArgb(7, 6, 5);   // fundo = marrom da loja (nada de azul piscando)
    Controls.Add(wv);
    // Splash POR CIMA do WebView2 (mesmo tamanho do cliente): a janela mostra a tela
    // de carregamento na hora e o conteúdo real aparece embaixo quando fica pronto.
    splash = new Splash(baseDir); Controls.Add(splash); splash.BringToFront();
    Shown += (s, e) => Iniciar();
    // fechando is set before the kill so the Exited handler does not start the server again.
    FormClosing += (s, e) => { fechando = true; try { if (servidor != null && !servidor.HasExited) servidor.Kill(); } catch { } };
  }

  void Maximizar() {
    if (!maximizada) {                       // maximiza no tamanho livre da tela (sem barra de tarefas)
      // Bounds are saved before maximizing so the restore returns to the same place and size.
      normal = this.Bounds; this.Padding = new Padding(0);
      this.Bounds = Screen.FromControl(this).WorkingArea; maximizada = true;
    } else {                                 // volta pro tamanho normal
      this.Padding = new Padding(0);
      this.Bounds = normal; maximizada = false;
    }
    Avisar(maximizada ? "maximizada" : "normal");
  }
  // avisa a interface Lorravel
  void Avisar(string s) { try { wv.CoreWebView2.PostWebMessageAsString(s); } catch { } }

  async void VerificarAutomacao() {
    // Once verified, later navigations, such as after a server restart, only close the splash and
    // skip the check.
    if (verificadoHumano) { try { FecharSplash(); } catch { } return; } //só deixa a loja realmente mostrar depois que passar
    try {
      string res = await wv.CoreWebView2.ExecuteScriptAsync("(window.__lorravelBotCheck ? window.__lorravelBotCheck() : 'OK')");
      if (res != null && res.Contains("BOT")) { // res é JSON, então "BOT" vem como "\"BOT\""
        try { if (servidor != null && !servidor.HasExited) servidor.Kill(); } catch { }
        Close(); return;
      }
    } catch { }
    // This Show undoes the Hide in Iniciar, so the window stays invisible until the first
    // navigation completes and passes the check.
    verificadoHumano = true; Show(); FecharSplash(); // robô passou: mostra a loja (e o splash some)
  }

  // Versão aplicada (da pasta de atualização) só manda se for a MAIS NOVA de
  // verdade — senão cai na pasta principal, pra uma pasta stale (auto-update que
  // não trocou) nunca fixar a loja numa versão velha.
  static string Versao(string arq) {
    try { var m = System.Text.RegularExpressions.Regex.Match(File.ReadAllText(arq),
            "\"versao\"\\s*:\\s*\"([0-9.]+)\""); return m.Success ? m.Groups[1].Value : "0"; }
    catch { return "0"; }
  }
  static int CmpV(string a, string b) {
    var pa = a.Split('.'); var pb = b.Split('.');
    // Up to four numeric parts are compared, and missing or non-numeric parts count as 0. So "1.2"
    // equals "1.2.0" and "1.10" is greater than "1.9".
    for (int i = 0; i < 4; i++) { int x = i < pa.Length ? SafeInt(pa[i]) : 0, y = i < pb.Length ? SafeInt(pb[i]) : 0;
      if (x != y) return x - y; }
    return 0;
  }
  static int SafeInt(string s) { int v; return int.TryParse(s, out v) ? v : 0; }
  string ScriptLauncher() {
    var principal = Path.Combine(baseDir, "app", "launcher.js");
    try {
      var local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorravelLauncher", "app-atualizado");
      // The update folder wins only when strictly newer. Equal versions, or a missing version.json
      // (read as "0"), fall back to the main folder.
      if (File.Exists(Path.Combine(local, "launcher.js")) &&
          CmpV(Versao(Path.Combine(local, "version.json")), Versao(Path.Combine(baseDir, "app", "version.json"))) > 0)
        return Path.Combine(local, "launcher.js");
    } catch { }
    return principal;
  }

  void FecharSplash() { // idempotente: pode ser chamada mais de uma vez
    try { if (splash != null) { Controls.Remove(splash); splash.Dispose(); splash = null; } } catch { }
  }

  void IniciarServidor() { // sobe o servidor Node; se cair com a janela aberta, sobe de novo sozinho
    var psi = new ProcessStartInfo(Path.Combine(baseDir, "runtime", "node.exe"), "\"" + ScriptLauncher() + "\"");
    psi.WorkingDirectory = baseDir; psi.UseShellExecute = false; psi.CreateNoWindow = true;
    // The server must listen on the same port that Esperar polls and the WebView navigates to.
    psi.EnvironmentVariables["LAUNCHER_PORT"] = porta.ToString();
    psi.EnvironmentVariables["SEM_JANELA"] = "1";   // nao abre o Edge em modo app
    servidor = Process.Start(psi);
    servidor.EnableRaisingEvents = true;
    servidor.Exited += (s, e) => {
      if (fechando) return; // fechando a janela: nao precisa reviver o servidor
      // The count resets only when more than 60 s have passed since janelaReinicio. Exits 1 to 4
      // in that window restart the server, and the fifth does not.
      if ((DateTime.Now - janelaReinicio).TotalSeconds > 60) { reinicios = 0; janelaReinicio = DateTime.Now; }
      if (++reinicios > 4) return; // mais de quatro quedas em 60s: desiste (nada de loop)
      // Exited fires off the UI thread, so the restart is marshalled back, and Esperar then blocks
      // the UI thread for up to 15 s.
      try { this.BeginInvoke(new Action(ReiniciarServidor)); } catch { }
    };
  }
  void ReiniciarServidor() {
    try { IniciarServidor();
      // Navigates again only if the server answers and WebView2 was initialized.
      if (Esperar(15000) && wv != null && wv.CoreWebView2 != null) wv.CoreWebView2.Navigate("http://127.0.0.1:" + porta + "/");
    } catch { } // se o WebView2 nao existir, paciencia: da pra reabrir pelo atalho
  }

  // Escolhe UMA porta fixa por sessao (sem trocar a meio caminho) e deixa o
  // servidor e a janela usarem a mesma.
  static int PortaLivre() {
    // The first of the fixed ports that accepts a listener is used. If none does, the system picks
    // a port.
    foreach (int p in new int[]{47321,47322,47323}) {
      try { var l=new TcpListener(IPAddress.Loopback,p); l.Start(); l.Stop(); return p; } catch { }
    }
    return PortaAleatoria();
  }
  static int PortaAleatoria() {
    var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
    // Port 0 lets the system choose a free port, which is read back before the listener stops.
    int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p;
  }
  bool Esperar(int ms) {
    var fim = DateTime.Now.AddMilliseconds(ms);
    while (DateTime.Now < fim) {
      // Any successful response within 1500 ms means the server is ready. Failures and error
      // statuses throw, and the poll retries after 250 ms.
      try { var r = WebRequest.Create("http://127.0.0.1:" + porta + "/l/estado");
            r.Timeout = 1500; using (r.GetResponse()) return true; }
      catch { Thread.Sleep(250); }
    }
    return false;
  }

  async void Iniciar() {
    // Hidden until VerificarAutomacao shows it, and also while Esperar blocks below.
    Hide();                                 
    porta = PortaLivre(); IniciarServidor();
    if (!Esperar(20000)) { MessageBox.Show("Nao foi possivel iniciar o Lorravel Launcher.", "Lorravel Launcher"); Close(); return; }
    var dadosWebView = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                    "LorravelLauncher", "webview");
    try {
      var env = await CoreWebView2Environment.CreateAsync(null, dadosWebView, null);
      await wv.EnsureCoreWebView2Async(env);
     
      var cs = wv.CoreWebView2.Settings;
      cs.AreDefaultContextMenusEnabled = false;
      cs.IsStatusBarEnabled = false;
      cs.IsZoomControlEnabled = false;
      cs.AreBrowserAcceleratorKeysEnabled = false;
      cs.IsPasswordAutosaveEnabled = false;
      cs.IsGeneralAutofillEnabled = false;
      cs.IsSwipeNavigationEnabled = false;
      // DevTools are on only when the variable is exactly "1".
      cs.AreDevToolsEnabled = Environment.GetEnvironmentVariable("BRALANOR_DEBUG") == "1";
      // Pedidos de controle (arrastar / maximizar / fechar) vindos da interface Lorravel
      wv.CoreWebView2.WebMessageReceived += (o, ev) => {
        string msg = ev.TryGetWebMessageAsString();
        if (msg == "min") WindowState = FormWindowState.Minimized;
        else if (msg == "max") Maximizar();
        else if (msg == "close") Close();
        else if (msg == "drag") {            // arrastar pela barra própria: solta o botão e segura a janela
          // The window is restored first so the move loop drags it at normal size.
          if (maximizada) Maximizar();       // arrastou maximizado? volta pro tamanho normal primeiro
          // Releasing capture and faking a caption press hands the drag to the system's own
          // window-move loop.
          ReleaseCapture(); SendMessage(this.Handle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero);
        }
      };
      wv.CoreWebView2.NewWindowRequested += (o, ev) => { // abrir site no navegador do Windows
        ev.Handled = true; Externo(ev.Uri);
      };
      wv.CoreWebView2.NavigationStarting += (o, ev) => { // nao deixa a janela virar um navegador
        // Anything outside the local server's address is cancelled and handed to the system
        // browser.
        if (!ev.Uri.StartsWith("http://127.0.0.1:" + porta)) { ev.Cancel = true; Externo(ev.Uri); }
      };
      wv.CoreWebView2.NavigationCompleted += (o, ev) => {
        VerificarAutomacao(); // verifica se é humano
      };
      
      wv.CoreWebView2.Navigate("http://127.0.0.1:" + porta + "/");
    } catch (Exception) {
      // Sem WebView2 (nunca devia acontecer): cai pro Edge em modo app (a tela de
      // carregamento some junto, senão ficaria presa em cima da janela aberta).
      FecharSplash();
      // The server keeps running for the Edge window, and this form stays hidden.
      try { Process.Start(CaminhoEdge(), "--app=http://127.0.0.1:" + porta + "/ --window-size=1180,760"); }
      catch { MessageBox.Show("O componente WebView2 (Microsoft Edge) nao foi encontrado neste computador.", "Lorravel Launcher"); }
      Hide();
    }
  }

  static void Externo(string uri) {
    // Only http(s) and mailto addresses go to the shell, and other schemes are dropped.
    try { if (uri.StartsWith("http") || uri.StartsWith("mailto:"))
            Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); } catch { }
  }

  static string CaminhoEdge() {
    string x86 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft", "Edge", "Application", "msedge.exe");
    return File.Exists(x86) ? x86 : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft", "Edge", "Application", "msedge.exe");
  }

  [STAThread]
  static void Main() {
    bool criou;
    // A second launch only restores and focuses the window titled "Lorravel Launcher", then exits.
    var m = new Mutex(true, "BralanorLauncher.Janela.Unica", out criou);
    if (!criou) {
      var h = FindWindow(null, "Lorravel Launcher");
      if (h != IntPtr.Zero) { ShowWindow(h, 9); SetForegroundWindow(h); }
    } else {
      Application.EnableVisualStyles();
      Application.Run(new Janela());
      // Keeps the mutex referenced until Run returns, so collection cannot release it early.
      GC.KeepAlive(m); // segura o mutex vivo até o programa fechar
    }
  }
}
