/*
 * Runs an action once on the UI dispatcher queue after a delay; disposing the returned handle
 * stops the timer, so an action whose tick has not fired yet never runs.
 */
using Microsoft.UI.Dispatching;
using QuameRex.Core;

namespace QuameRex.App.Services;

/// <summary>UI-thread timed callbacks; cancel-safe by dispose.</summary>
public sealed class DispatcherScheduler(DispatcherQueue queue) : IScheduler
{
    public IDisposable After(TimeSpan delay, Action action)
    {
        var timer = queue.CreateTimer();
        timer.Interval = delay;
        timer.IsRepeating = false;
        // The tick stops its own timer before calling the action.
        timer.Tick += (t, _) => { t.Stop(); action(); };
        timer.Start();
        return new Handle(timer);
    }

    private sealed class Handle(DispatcherQueueTimer timer) : IDisposable
    {
        public void Dispose() => timer.Stop();
    }
}
