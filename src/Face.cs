using System.Drawing;

/// <summary>
/// The dark palette the dialogs (Prompt, VoicePicker) are drawn in.
/// </summary>
static class Face
{
  public static readonly Color BG = Color.FromArgb(11, 17, 19);
  public static readonly Color DIM = Color.FromArgb(138, 156, 150);
  public static readonly Color[] COLORS = { Color.FromArgb(92, 214, 158) };
}
