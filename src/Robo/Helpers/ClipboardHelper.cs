/*
 * Reads and writes clipboard text by running each WinForms clipboard call on a new
 * single-threaded-apartment thread and blocking until it finishes.
 */
using System.Threading;

namespace Robo.Helpers;

internal static class ClipboardHelper
{
    public static string GetText()
    {
        // Clipboard APIs require an STA thread; use WinForms directly
        string result = "";
        RunOnSta(() => result = System.Windows.Forms.Clipboard.GetText());
        return result;
    }

    public static void SetText(string text)
    {
        // Empty text becomes one space because WinForms Clipboard.SetText rejects an empty string.
        RunOnSta(() => System.Windows.Forms.Clipboard.SetText(text.Length > 0 ? text : " "));
    }

    private static void RunOnSta(System.Action action)
    {
        System.Exception? ex = null;
        var t = new Thread(() => { try { action(); } catch (System.Exception e) { ex = e; } });
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        t.Join();
        // An exception caught on the worker thread is rethrown here on the caller's thread.
        if (ex != null) throw ex;
    }
}
