using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Drawing.Text;

// Tela de carregamento do Lorravel Launcher — a marca em dourado, mostrada enquanto o
// jogo/loja se preparam. UM Control só (sem Form por cima de Form, então nada pisca):
// vive dentro da janela do launcher e some quando o conteúdo real fica pronto.
class Splash : Control {
  Image asa;                 // ícone do Lorravel (app/ui/lorravel-icone.png)
  Timer t;
  int passo;

  public Splash(string dir) {
    SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
             ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    Dock = DockStyle.Fill;
    BackColor = Color.FromArgb(7, 6, 5);
    // A missing or unreadable icon leaves asa null, and painting then skips the image (aw = 0).
    try { asa = Image.FromFile(System.IO.Path.Combine(dir, "app", "ui", "lorravel-icone.png")); }
    catch { }
    t = new Timer();
    t.Interval = 340;
    // passo cycles 0 to 3 and drives both the bar position and the number of dots, so one full
    // cycle is 4 ticks of 340 ms, about 1.36 s.
    t.Tick += (s, e) => { passo = (passo + 1) % 4; Invalidate(); };
    t.Start();
  }

  protected override void OnPaint(PaintEventArgs e) {
    var g = e.Graphics;
    g.SmoothingMode = SmoothingMode.AntiAlias;
    g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
    int cx = Width / 2, cy = Height / 2;

    // halo dourado atrás do lorravel
    for (int i = 10; i >= 1; i--) {
      // Rings go from largest (r = 260, alpha 9) to smallest (r = 62, alpha 4), so the translucent
      // fills stack up and the centre, raised 34 px, is brightest.
      int r = 40 + i * 22;
      using (var b = new SolidBrush(Color.FromArgb(4 + i / 2, 245, 197, 66)))
        g.FillEllipse(b, cx - r, cy - r - 34, r * 2, r * 2);
    }

    // o lorravel (o PNG já vem com a sua própria sombra)
    int ah = 116, aw = asa == null ? 0 : (int)(ah * (float)asa.Width / asa.Height);
    if (asa != null) g.DrawImage(asa, cx - aw / 2, cy - 96, aw, ah);

    // "LORRAVEL GAMES" — branco + dourado
    var centro = new StringFormat { Alignment = StringAlignment.Center };
    using (var f = new Font("Segoe UI", 21, FontStyle.Bold))
    using (var bBranco = new SolidBrush(Color.White))
    using (var bOuro = new SolidBrush(Color.FromArgb(245, 197, 66))) {
      float yT = cy + 24;
      SizeF a = g.MeasureString("LORRAVEL ", f), gm = g.MeasureString("GAMES", f);
      // Both words are measured so the pair is centred together, and "GAMES" starts where
      // "LORRAVEL " ends.
      float x0 = cx - (a.Width + gm.Width) / 2;
      g.DrawString("LORRAVEL ", f, bBranco, x0, yT);
      g.DrawString("GAMES", f, bOuro, x0 + a.Width, yT);
    }

    // tagline
    using (var f = new Font("Segoe UI", 7.5f, FontStyle.Bold))
    using (var b = new SolidBrush(Color.FromArgb(156, 143, 99)))
      g.DrawString("P L A Y   A B O V E   T H E   R E S T .", f, b,
                   new RectangleF(0, cy + 60, Width, 20), centro);

    // barra de progresso (a trilha se move sozinha)
    int bw = 200, bx = cx - bw / 2, by = cy + 96, tam = 84;
    using (var b = new SolidBrush(Color.FromArgb(38, 31, 14)))
      g.FillRectangle(b, bx, by, bw, 3);
    // passo / 3.0 maps 0..3 onto 0..1, so the 84 px segment slides across the 116 px left over in
    // the 200 px track, and at passo 3 it sits flush right.
    int desl = bx + (int)((bw - tam) * (passo / 3.0));
    using (var b = new SolidBrush(Color.FromArgb(245, 197, 66)))
      g.FillRectangle(b, desl, by, tam, 3);

    // rótulo do status, com as reticências andando
    using (var f = new Font("Segoe UI", 8.5f, FontStyle.Bold))
    using (var b = new SolidBrush(Color.FromArgb(205, 191, 143)))
      g.DrawString("CARREGANDO" + new string('.', passo), f, b,
                   new RectangleF(0, by + 12, Width, 20), centro);
    centro.Dispose();
  }

  protected override void Dispose(bool disposing) {
    // The timer is stopped so its ticks no longer invalidate this control once it is removed.
    try { if (t != null) t.Stop(); } catch { }
    if (asa != null) { try { asa.Dispose(); } catch { } asa = null; }
    base.Dispose(disposing);
  }
}
