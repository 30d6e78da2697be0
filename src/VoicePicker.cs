/*
 * Shows a modal dialog with two voice choices as buttons. Clicking one makes it current and
 * reports its index through pick right away. It also re-highlights the buttons and hands that
 * voice's sample sentence to sample. The ok button only closes the dialog and nothing is returned,
 * so the caller learns the choice only through pick, and closing the dialog leaves whatever was
 * last clicked.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

static class VoicePicker
{
  public static void Ask(IWin32Window owner, int current, Action<int> pick, Action<string> sample)
  {
    using (var f = new Form())
    {
      float dpi;
      using (var g = f.CreateGraphics()) dpi = g.DpiX / 96f;
      // px scales a 96-DPI layout number to this screen, so 380 at 120 DPI (factor 1.25) gives
      // 475.
      Func<int, int> px = n => (int)(n * dpi);

      f.Text = "robo";
      f.FormBorderStyle = FormBorderStyle.FixedDialog;
      f.MaximizeBox = f.MinimizeBox = false;
      f.StartPosition = FormStartPosition.CenterScreen;
      f.TopMost = true;
      f.ShowInTaskbar = false;
      f.BackColor = Face.BG;
      f.ForeColor = Face.COLORS[0];
      f.Font = new Font("Segoe UI", 10);
      f.ClientSize = new Size(px(380), px(250));

      var heading = new Label
      {
        Text = "how should robo sound?",
        Font = new Font("Segoe UI", 12, FontStyle.Bold),
        Left = px(16), Top = px(12), AutoSize = true
      };

      // These arrays run in parallel: index i is button i, the value given to pick and the line
      // sent to sample.
      string[] names = { "▶  his real voice", "▶  windows' voice" };
      string[] blurbs = { "same on every device. uses up your daily chats faster", "free and instant, but kind of robotic" };
      string[] lines = { "This is my real voice. It sounds the same everywhere.",
                         "This is the Windows voice. It's free and instant." };
      var buttons = new Button[2];
      // Highlights only the button whose index equals current; current is the captured parameter,
      // so the click handler's assignment changes what mark sees.
      Action mark = () => { for (int i = 0; i < 2; i++) buttons[i].BackColor = i == current ? Color.FromArgb(20, 58, 44) : Face.BG; };

      for (int i = 0; i < 2; i++)
      {
        // Each click handler needs its own copy of the index, because all iterations of a for loop
        // share one loop variable.
        int which = i;
        Button b = new Button
        {
          Text = names[i] + "\n" + blurbs[i],
          TextAlign = ContentAlignment.MiddleLeft,
          Left = px(16), Top = px(48 + i * 62), Width = px(348), Height = px(54),
          FlatStyle = FlatStyle.Flat, ForeColor = Face.COLORS[0],
          Font = new Font("Segoe UI", 9.5f),
          Padding = new Padding(px(6), 0, 0, 0)
        };
        b.FlatAppearance.BorderColor = Color.FromArgb(58, 138, 102);
        b.Click += (s, e) => { current = which; pick(which); mark(); sample(lines[which]); };
        buttons[i] = b;
      }
      // This runs once before showing, so the starting choice is already highlighted.
      mark();

      Button ok = new Button
      {
        Text = "sounds good", DialogResult = DialogResult.OK,
        Left = px(16), Top = px(180), Width = px(348), Height = px(34),
        FlatStyle = FlatStyle.Flat, BackColor = Face.COLORS[0], ForeColor = Face.BG,
        Font = new Font("Segoe UI", 10, FontStyle.Bold)
      };
      ok.FlatAppearance.BorderSize = 0;

      Label note = new Label
      {
        Text = "click one to hear it. change it later: right click him > voice",
        Left = px(16), Top = px(222), AutoSize = true, ForeColor = Face.DIM,
        Font = new Font("Segoe UI", 8.5f)
      };

      f.Controls.AddRange(new Control[] { heading, buttons[0], buttons[1], ok, note });
      f.AcceptButton = ok;
      f.ShowDialog(owner);
    }
  }
}
