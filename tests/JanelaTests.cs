/*
 * Drives the Janela window end to end with xUnit: each test builds a window, shows it, and watches
 * its local server by polling the state endpoint on port 47321 or 47322. Polling goes through Ate,
 * which pumps the message loop so window events and queued invokes run on the test thread. Page
 * behaviour is fed in through the WebView2 control's page-side members. Fechar waits for both
 * ports to go silent, so tests run one at a time never see a server left by an earlier one.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test shows a Janela with the stand-ins beside the test assembly, as Main runs it, and closes it.
public class JanelaTests {
  /// <summary>
  /// Checks cond every 20 ms and pumps events between checks; returns true as soon as it holds, and
  /// false once ms (20 s by default) have passed.
  /// </summary>
  static bool Ate(Func<bool> cond, int ms = 20000) {
    for (var fim = DateTime.Now.AddMilliseconds(ms); !cond(); Thread.Sleep(20)) {
      if (DateTime.Now > fim) return false;
      Application.DoEvents();
    }
    return true;
  }
  /// <summary>
  /// Null when nothing answers the state request within 2 s, which the tests read as no server on
  /// that port.
  /// </summary>
  static string Estado(int porta) {
    var r = WebRequest.Create("http://127.0.0.1:" + porta + "/l/estado"); r.Timeout = 2000;
    try { using (var s = new StreamReader(r.GetResponse().GetResponseStream())) return s.ReadToEnd(); }
    catch (WebException) { return null; }
  }
  /// <summary>
  /// Takes the text after "pid": and trims the closing brace, e.g. {"porta":47321,"pid":812} gives
  /// 812; gives 0 when no server answers.
  /// </summary>
  static int Pid(int porta) { var e = Estado(porta); return e == null ? 0 : int.Parse(e.Split(new[] { "\"pid\":" }, 0)[1].TrimEnd('}')); }
  static WebView2 Wv(Form j) { return j.Controls.OfType<WebView2>().First(); }
  // Runs the test on a window that has passed the start: visible, page shown, splash gone.
  static void Com(Janela j, Action teste) {
    try {
      j.Show();
      // The window counts as started once it is visible and no Splash child is left.
      Assert.True(Ate(() => j.Visible && !j.Controls.OfType<Splash>().Any()), "a janela nao apareceu");
      teste();
    } finally { Fechar(j); }
  }
  // Closes the window if a test left it open, and waits until no server answers, so none is left behind.
  static void Fechar(Form j) { if (!j.IsDisposed) j.Close(); Ate(() => Estado(47321) == null && Estado(47322) == null); }

  [Fact]
  public void Inicia_mostra_a_loja_e_fechar_para_o_servidor() {
    var j = new Janela();
    Com(j, () => {
      Assert.Contains("\"porta\":47321", Estado(47321));
      Assert.Contains("Loja Lorravel Games", Wv(j).Text);
      Assert.False(Wv(j).CoreWebView2.Settings.AreDevToolsEnabled);
      Wv(j).CoreWebView2.PaginaEnvia("close");
      Assert.True(j.IsDisposed);
      Assert.True(Ate(() => Estado(47321) == null));
    });
  }

  [Fact]
  public void Porta_ocupada_passa_para_a_seguinte() {
    // Holding 47321 on loopback forces the window's server onto the next port.
    var l = new TcpListener(IPAddress.Loopback, 47321); l.Start();
    try { Com(new Janela(), () => Assert.Contains("\"porta\":47322", Estado(47322))); }
    finally { l.Stop(); }
  }

  [Fact]
  public void Pasta_de_atualizacao_so_vale_se_for_mais_nova() {
    var dados = Path.Combine(Path.GetTempPath(), "lorravel-" + Guid.NewGuid());
    var pasta = Path.Combine(dados, "LorravelLauncher", "app-atualizado");
    Directory.CreateDirectory(pasta);
    File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app", "launcher.js"), Path.Combine(pasta, "launcher.js"));
    // Points the data root at the temp folder, where LorravelLauncher/app-atualizado holds the
    // copied launcher.js and the version under test; it is cleared in finally.
    Environment.SetEnvironmentVariable("XDG_DATA_HOME", dados);
    try {
      // The main app/ says 1.10.0; "1.10" equals it and "1.9" is older.
      foreach (var c in new[] { new[] { "1.10.1", "1.10.1" }, new[] { "1.10", "1.10.0" }, new[] { "1.9", "1.10.0" } }) {
        // Each case pairs the version written with the version the state must report.
        File.WriteAllText(Path.Combine(pasta, "version.json"), "{ \"versao\": \"" + c[0] + "\" }");
        Com(new Janela(), () => Assert.Contains("\"versao\":\"" + c[1] + "\"", Estado(47321)));
      }
    } finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", null); Directory.Delete(dados, true); }
  }

  [Fact]
  public void Servidor_que_cai_volta_na_mesma_porta_ate_a_quinta_queda() {
    var j = new Janela();
    Com(j, () => {
      for (int i = 1; i <= 5; i++) {
        // Clearing the text means only a fresh page load after the restart can make it non-empty
        // again.
        int antes = Pid(47321); Wv(j).Text = "";
        Process.GetProcessById(antes).Kill();
        // After the fifth kill, no server may come back within 3 s.
        if (i == 5) { Assert.False(Ate(() => Pid(47321) != 0, 3000)); break; }
        Assert.True(Ate(() => Pid(47321) != 0 && Pid(47321) != antes && Wv(j).Text != ""), "queda " + i);
      }
    });
  }

  [Fact]
  public void Controles_da_janela_vindos_da_pagina() {
    var j = new Janela();
    Com(j, () => {
      var cw = Wv(j).CoreWebView2; var antes = j.Bounds;
      // The first max fills the screen's working area and the second restores the earlier bounds;
      // each reply is the last message posted to the page.
      cw.PaginaEnvia("max");
      Assert.Equal(Screen.FromControl(j).WorkingArea, j.Bounds);
      Assert.Equal("maximizada", cw.EnviadasAPagina.Last());
      cw.PaginaEnvia("max");
      Assert.Equal(antes, j.Bounds);
      Assert.Equal("normal", cw.EnviadasAPagina.Last());
      cw.PaginaEnvia("min");
      Assert.True(Ate(() => j.WindowState == FormWindowState.Minimized));
    });
  }

  [Fact]
  public void Links_de_fora_vao_para_o_navegador_do_sistema() {
    var j = new Janela();
    Com(j, () => {
      var cw = Wv(j).CoreWebView2; var pagina = Wv(j).Text; bool? cancelado = null;
      // Added last, this handler reads Cancel after every handler subscribed before it has run.
      cw.NavigationStarting += (o, ev) => cancelado = ev.Cancel;
      cw.Navigate("https://lorravel.example/");
      Assert.True(Ate(() => cancelado != null) && cancelado.Value);
      Assert.Equal(pagina, Wv(j).Text);
      cancelado = null; cw.Navigate("http://127.0.0.1:47321/");
      Assert.True(Ate(() => cancelado != null) && !cancelado.Value);
      // A new window to an outside address must be marked handled.
      Assert.True(cw.PaginaAbre("https://lorravel.example/").Handled);
    });
  }

  [Fact]
  public void Automacao_detectada_fecha_e_para_o_servidor() {
    var j = new Janela();
    // Set before Show so the page's first script query answers the JSON string "BOT"; Com is not
    // used because the window must close by itself.
    Wv(j).RespostaDoScript = "\"BOT\"";
    try {
      j.Show();
      Assert.True(Ate(() => j.IsDisposed));
      Assert.Null(Estado(47321));
    } finally { Fechar(j); }
  }

  /// <summary>
  /// Subclass only to reach the protected WndProc.
  /// </summary>
  class Moldura : Janela {
    public int Borda(int x, int y) {
      var p = PointToScreen(new Point(x, y));
      // lParam packs the screen point as Y in the high 16 bits and X in the low 16, e.g. (300,
      // 200) gives (200 << 16) | 300; the answer is read back from Result.
      var m = Message.Create(Handle, 0x0084, IntPtr.Zero, (IntPtr)((p.Y << 16) | (p.X & 0xFFFF)));
      WndProc(ref m); return (int)m.Result;
    }
  }

  [Fact]
  public void Bordas_redimensionam_salvo_maximizada() {
    var j = new Moldura();
    Com(j, () => {
      // w and h are the last client pixel on each axis.
      int w = j.ClientSize.Width - 1, h = j.ClientSize.Height - 1;
      // Corners, then left and right edge middles, then top and bottom middles must give these
      // codes in this order.
      Assert.Equal(new[] { 13, 14, 16, 17, 10, 11, 12, 15 }, new[] {
        j.Borda(0, 0), j.Borda(w, 0), j.Borda(0, h), j.Borda(w, h), j.Borda(0, h / 2), j.Borda(w, h / 2), j.Borda(w / 2, 0), j.Borda(w / 2, h) });
      // The centre must give a code from 0 to 9, outside the edge codes.
      Assert.InRange(j.Borda(w / 2, h / 2), 0, 9);
      var antes = j.PointToScreen(Point.Empty);
      Wv(j).CoreWebView2.PaginaEnvia("max");
      Ate(() => j.PointToScreen(Point.Empty) != antes); // the window manager moves it
      // Once maximized, even the top-left corner gives no resize code.
      Assert.InRange(j.Borda(0, 0), 0, 9);
    });
  }
}
