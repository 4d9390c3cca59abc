using System.Runtime.InteropServices;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using Ralvotor.Core;
using Ralvotor.Core.Input;

namespace Ralvotor.App.Views.InputParts;

/// <summary>
/// Brings a picture into the app's own attachment folder.
///
/// A file whose type the attachment store already knows is kept as its own bytes; anything else is
/// decoded once through the Windows imaging codecs and written as a PNG.
/// </summary>
internal static class Pictures
{
    /// <summary>
    /// The path of the kept picture. Null when Windows cannot read the picture.
    /// </summary>
    public static async Task<string?> Keep(string path)
    {
        // A type the store recognises is copied as-is, skipping a decode and re-encode.
        if (AttachmentFiles.MimeType(path) is not null)
            return await Task.Run(() => AttachmentFiles.Keep(path));

        try
        {
            StorageFile file = await StorageFile.GetFileFromPathAsync(path);
            using IRandomAccessStreamWithContentType stream = await file.OpenReadAsync();
            // The stream must stay open until the decode inside KeepAsPng finishes, hence the
            // await within the using scope.
            return await KeepAsPng(stream);
        }
        catch (Exception error) when (IsUnreadable(error))
        {
            Log.Write($"input: {Path.GetFileName(path)} is not a picture Windows can read: {error.Message}");
            return null;
        }
    }

    /// <summary>Decodes a picture from a stream and keeps it as a PNG.</summary>
    public static async Task<string?> KeepAsPng(IRandomAccessStream input)
    {
        try
        {
            BitmapDecoder decoder = await BitmapDecoder.CreateAsync(input);
            using SoftwareBitmap bitmap = await decoder.GetSoftwareBitmapAsync(
                BitmapPixelFormat.Bgra8, BitmapAlphaMode.Straight);
            using var encoded = new InMemoryRandomAccessStream();
            BitmapEncoder encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, encoded);
            encoder.SetSoftwareBitmap(bitmap);
            await encoder.FlushAsync();

            // Size is read after FlushAsync, once the encoder has written the whole PNG into the
            // stream.
            var bytes = new byte[encoded.Size];
            using (var reader = new DataReader(encoded.GetInputStreamAt(0)))
            {
                await reader.LoadAsync((uint)encoded.Size);
                reader.ReadBytes(bytes);
            }
            // Storing runs on the thread pool to keep file writes off the calling thread.
            return await Task.Run(() => AttachmentFiles.Store(bytes, "image/png"));
        }
        catch (Exception error) when (IsUnreadable(error))
        {
            Log.Write($"input: a picture Windows cannot read: {error.Message}");
            return null;
        }
    }

    /// <summary>
    /// Only these failures count as an unreadable picture and are logged as null; any other
    /// exception reaches the caller.
    /// </summary>
    private static bool IsUnreadable(Exception error) =>
        error is COMException or IOException or UnauthorizedAccessException or ArgumentException
                 or InvalidOperationException;
}
