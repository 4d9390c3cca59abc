/*
 * Puts text on the clipboard through a DataPackage and flushes it so it outlives the process; a
 * COM or access failure is only logged and the text is dropped.
 */
using Ralvotor.Core;
using Windows.ApplicationModel.DataTransfer;

namespace Ralvotor.App.Services;

/// <summary>Plain text onto the clipboard, kept there after Ralvotor exits.</summary>
internal static class ClipboardText
{
    public static void Copy(string text)
    {
        var package = new DataPackage();
        package.SetText(text);
        try
        {
            Clipboard.SetContent(package);
            Clipboard.Flush();
        }
        catch (Exception error) when (error is System.Runtime.InteropServices.COMException or UnauthorizedAccessException)
        {
            Log.Write($"clipboard: the text was not taken ({error.Message})");
        }
    }
}
