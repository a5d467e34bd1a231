/*
 * A Harmony prefix on BaseWebView.HandleMessageEmitted picks out the mod's own page messages,
 * parses them into PageCommand values and queues them. The game thread drains the queue through
 * TryTake. The queue is concurrent, so enqueuing and dequeuing need no further locking.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using FieldGuide.Core;
using HarmonyLib;
using Vuplex.WebView.Internal;

namespace FieldGuide.Adapters;

// The Field Guide's page talks to the mod through web view messages. A prefix on
// BaseWebView.HandleMessageEmitted takes the mod's own messages before the game's
// handler sees them and queues them for the game thread.
internal static class PageMessages
{
    private static readonly ConcurrentQueue<PageCommand> Queue = new ConcurrentQueue<PageCommand>();
    /// <summary>
    /// An int so it can be set with Interlocked.Exchange.
    /// </summary>
    private static int _hasReportedFailure;

    private static Action<string> _log = delegate { };

    public static void Apply(Harmony harmony, Action<string> log)
    {
        _log = log;

        try
        {
            harmony.Patch(AccessTools.Method(typeof(BaseWebView), "HandleMessageEmitted"),
                          prefix: new HarmonyMethod(typeof(PageMessages), nameof(TakeOurs)));
            log("listening for panel messages");
        }
        catch (Exception failure)
        {
            log("could not hook panel messages, the HUD button and the window will do nothing: " + failure.Message);
        }
    }

    // Called from the game's update loop on the game thread.
    public static bool TryTake(out PageCommand command)
    {
        if (Queue.TryDequeue(out PageCommand? taken))
        {
            command = taken;
            return true;
        }
        // When the queue is empty, the out value is an Unknown command rather than null; callers
        // go by the returned bool.
        command = new PageCommand.Unknown("");
        return false;
    }

    // Returns whether the game's own handler should still be allowed to run.
    // Anything that throws here lets the original run.
    private static bool TakeOurs(string serializedMessage)
    {
        try
        {
            // Messages that are not the mod's return true, so the game's handler runs unchanged.
            if (!PageCommand.IsOurs(serializedMessage)) return true;
            Queue.Enqueue(PageCommand.Parse(serializedMessage));
            // false skips the game's handler, so the game never sees the mod's messages.
            return false;
        }
        catch (Exception failure)
        {
            ReportOnce(failure);
            return true;
        }
    }

    // A broken message is reported once so it does not flood the log.
    private static void ReportOnce(Exception failure)
    {
        if (Interlocked.Exchange(ref _hasReportedFailure, 1) == 0)
            _log("reading a web UI message failed, it was passed on to the game (reported once): " + failure);
    }
}
