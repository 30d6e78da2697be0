/*
 * Shows a small modal dialog that asks for one line of text. The label, text box and ok button are
 * sized by the screen's DPI. It returns the typed text on ok, or null if the dialog is closed any
 * other way.
 */
using System.Drawing;
using System.Windows.Forms;

static class Prompt
{
  public static string Ask(IWin32Window owner, string title, string label, string value)
  {
    // The font is disposed after the form, because the form's using block sits inside it.
    using (Font font = new Font("Segoe UI", 10))
    using (Form f = new Form())
    {
      float dpi;
      // This is the scale factor against 96 DPI: at 144 DPI it is 1.5, so the 340-wide client area
      // becomes 510 pixels.
      using (Graphics g = f.CreateGraphics()) { dpi = g.DpiX / 96f; }
      f.Text = title;
      f.FormBorderStyle = FormBorderStyle.FixedDialog;
      f.MaximizeBox = f.MinimizeBox = false;
      f.StartPosition = FormStartPosition.CenterScreen;
      f.TopMost = true;
      f.ShowInTaskbar = false;
      f.BackColor = Face.BG;
      f.ForeColor = Face.DIM;
      f.Font = font;
      f.ClientSize = new Size((int)(340 * dpi), (int)(110 * dpi));

      Label l = new Label { Text = label, Left = (int)(14 * dpi), Top = (int)(12 * dpi), AutoSize = true };
      TextBox t = new TextBox { Text = value, Left = (int)(14 * dpi), Top = (int)(36 * dpi), Width = (int)(312 * dpi),
        BackColor = Color.FromArgb(18, 26, 29), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
      Button ok = new Button { Text = "ok", DialogResult = DialogResult.OK, Left = (int)(246 * dpi), Top = (int)(70 * dpi),
        Width = (int)(80 * dpi), Height = (int)(28 * dpi), FlatStyle = FlatStyle.Flat,
        BackColor = Face.COLORS[0], ForeColor = Face.BG };
      ok.FlatAppearance.BorderSize = 0;
      f.Controls.AddRange(new Control[] { l, t, ok });
      // Enter presses ok, so typing and hitting Enter returns the text.
      f.AcceptButton = ok;
      return f.ShowDialog(owner) == DialogResult.OK ? t.Text : null;
    }
  }
}
