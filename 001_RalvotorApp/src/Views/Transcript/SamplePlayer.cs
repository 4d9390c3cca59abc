using Microsoft.UI.Dispatching;
using Ralvotor.App.Services;
using Ralvotor.Core;
using Windows.Media.Core;
using Windows.Media.Playback;

namespace Ralvotor.App.Views.Transcript;

/// Plays a sample a card has made. Shared, not per card: two cards playing at once would be two questions
/// asking to be heard, and the second one is the more likely to be what is wanted. Playing the file the
/// player has open *is* pause - the player is one thing.
static class SamplePlayer
{
    static MediaPlayer? player;
    // The thread this belongs to; the player reports from its own.
    static DispatcherQueue? dispatcher;
    // The path of the sample the player has open.
    static string? opened;

    /// The path of the sample being played, or null.
    public static string? Playing { get; private set; }

    public static event Action? Changed;

    public static async void Toggle(string path)
    {
        // Captured on the first Toggle, so it is the thread the player events post back to.
        dispatcher ??= DispatcherQueue.GetForCurrentThread();
        // Pausing first stops any sample that is playing, whether this toggle turns it off or
        // switches to another.
        player?.Pause();
        if (Playing == path)
        {
            Set(null);
            return;
        }
        Set(path);
        try
        {
            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
            // Playing may have changed during the await, either to null or to another path, and in
            // both cases this request is dropped.
            if (Playing != path) return;     // Someone stopped this one while the file was being found.
            player ??= Create();
            // One player is reused, so setting a new source replaces the sample that was playing.
            opened = path;
            player.Source = MediaSource.CreateFromStorageFile(file);
            player.Play();
        }
        catch (Exception ex)
        {
            Log.Write($"transcript: could not play {path}: {ex.Message}");
            // A request that was stopped or replaced meanwhile is dropped, as above.
            if (Playing == path) Failed(path);
        }
    }

    /// The player, played as media.
    static MediaPlayer Create()
    {
        var created = new MediaPlayer { AudioCategory = MediaPlayerAudioCategory.Media };

        // The player's events arrive on its own thread, so each hands back to ours.
        created.MediaEnded += (_, _) => dispatcher?.TryEnqueue(() => Set(null));
        created.MediaFailed += (_, args) =>
        {
            Log.Write($"transcript: playing a sample failed: {args.Error} {args.ErrorMessage}");
            // Hands off the sample that failed, if it is still the one playing; one toggled on in
            // between is left to play.
            var failed = opened;
            dispatcher?.TryEnqueue(() => { if (failed is { } p && Playing == p) Failed(p); });
        };
        return created;
    }

    // A sample that cannot be played here is handed to whatever the system opens its kind with.
    static void Failed(string path)
    {
        Set(null);
        Shell.OpenMade(path);
    }

    static void Set(string? path)
    {
        Playing = path;
        // Listeners run on the UI thread, since Set is called only from Toggle or from work posted
        // to that thread.
        Changed?.Invoke();
    }
}
