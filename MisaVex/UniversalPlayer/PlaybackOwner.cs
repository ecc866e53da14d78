/*
 * Keeps one player per Windows user by holding a named mutex, paired with a named auto-reset event
 * through which a newcomer asks the current holder to close. TakeAsync polls the mutex and sets
 * the event every 75 ms until ownership is gained, giving up with TimeoutException after 15
 * seconds. The running player checks ReplacementRequested to notice the request.
 */
using System.Security.Principal;

namespace MisaVex.UniversalPlayer;

/// <summary>
/// A per-user ownership object for the one player instance. A replacement asks
/// the previous player for an orderly close and waits a bounded time for it.
/// </summary>
internal sealed class PlaybackOwner : IDisposable
{
    private readonly Mutex owner;
    private readonly EventWaitHandle replace;
    private bool ownsPlayback;

    private PlaybackOwner() {
        using var identity = WindowsIdentity.GetCurrent();
        // The Local prefix and the user's SID scope both names to this session and user.
        var name = @"Local\Calvefen.MisaVex.Player.Playback." + identity.User!.Value;
        owner = new(false, name);
        replace = new(false, EventResetMode.AutoReset, name + ".Replace");
    }

    /// <summary>
    /// WaitOne(0) on an auto-reset event consumes the signal, so each request is reported once.
    /// </summary>
    internal bool ReplacementRequested => replace.WaitOne(0);

    internal static async Task<PlaybackOwner> TakeAsync(CancellationToken cancellationToken)
    {
        var candidate = new PlaybackOwner();
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken);
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            while (!candidate.TryTake())
            {
                candidate.replace.Set();
                try
                {
                    await Task.Delay(75, timeout.Token);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    // Only the 15-second limit becomes a TimeoutException. Cancellation by the
                    // caller propagates unchanged.
                    throw new TimeoutException("The previous player is still closing.");
                }
            }
            // Clears a signal left from the last retry so the new owner doesn't read it as a
            // request to close itself.
            candidate.replace.Reset();
            cancellationToken.ThrowIfCancellationRequested();
            return candidate;
        }
        catch
        {
            // Disposing releases the mutex if it was already taken, for example when cancellation
            // arrives just after success.
            candidate.Dispose();
            throw;
        }
    }

    private bool TryTake() {
        try
        {
            ownsPlayback = owner.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            // An abandoned mutex still grants ownership to this thread.
            ownsPlayback = true;
        }
        return ownsPlayback;
    }

    public void Dispose() {
        if (ownsPlayback)
        {
            owner.ReleaseMutex();
        }
        replace.Dispose();
        owner.Dispose();
    }
}
