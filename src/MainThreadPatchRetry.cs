/*
 * Retries an install callback from repeated Tick calls on the thread that created the instance
 * until it returns true or the deadline passes, then reports the outcome once through the
 * completion callback. Attempts are spaced 100 time units apart, and the deadline is 30000 after
 * the constructor's timestamp. Because _next starts at the construction time, the first Tick at or
 * after it attempts at once.
 */
namespace DorraVik;

internal sealed class MainThreadPatchRetry
{
    private readonly System.Func<bool> _install;
    private readonly System.Action<bool> _completed;
    private readonly long _deadline;
    private long _next;
    private bool _done;
    private bool _running;

    /// <summary>
    /// Captured at construction, so calls to Tick from any other thread are ignored.
    /// </summary>
    private readonly int _threadId = System.Environment.CurrentManagedThreadId;

    internal MainThreadPatchRetry(System.Func<bool> install, System.Action<bool> completed, long now)
    {
        _install = install;
        _completed = completed;
        _next = now;
        _deadline = now + 30000L;
    }

    internal void Tick(long now)
    {
        // The _running check makes a Tick made from inside the install or completion callback
        // return at once, so attempts never overlap.
        if (_done ||
            System.Environment.CurrentManagedThreadId != _threadId ||
            _running ||
            now < _next)
        {
            return;
        }

        _running = true;
        try
        {
            // The deadline is checked only when an attempt is due, so with now=100 on construction
            // a Tick at 30100 completes with false.
            if (now >= _deadline)
            {
                Complete(false);
                return;
            }

            _next = now + 100L;
            bool installed;
            try
            {
                // A throw counts as a failed attempt.
                installed = _install();
            }
            catch
            {
                // Keep polling until the deadline.
                return;
            }

            if (installed)
            {
                Complete(true);
            }
        }
        finally
        {
            _running = false;
        }
    }

    private void Complete(bool success)
    {
        // Set before the callback so no later Tick can attempt again or report twice.
        _done = true;
        try
        {
            _completed(success);
        }
        catch
        {
            // Callback failure must not restart the install loop.
        }
    }
}
