/*
 * Sets clipboard text on the WPF dispatcher, retrying while the clipboard is busy.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;

namespace ZenviVel.Services;

internal static class ClipboardService
{
    internal static async Task<bool> TryCopyAsync(string text, CancellationToken token)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                await Application.Current.Dispatcher.InvokeAsync(() => Clipboard.SetText(text), DispatcherPriority.Normal, token);
                return true;
            }
            catch (ExternalException) when (attempt < 3) { await Task.Delay(100, token); }
            catch (ExternalException) { return false; }
        }
    }
}
