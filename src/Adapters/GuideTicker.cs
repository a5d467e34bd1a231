/*
 * A Unity component drives the guide session every frame: Update calls Session.Update when Session
 * is set, and any exception is caught here so it never escapes into Unity's player loop. Session
 * and Log are static and are assigned from outside the component, and Log starts as a no-op.
 */
using System;
using System.Collections.Generic;
using FieldGuide.Core;
using UnityEngine;

namespace FieldGuide.Adapters;

public sealed class GuideTicker : MonoBehaviour
{
    internal static GuideSession? Session;
    private static readonly HashSet<string> ReportedFailures = new HashSet<string>();
    private const int MaxReportedFailures = 20;
    internal static Action<string> Log = delegate { };

    public GuideTicker(IntPtr pointer) : base(pointer) { }

    private void Update()
    {
        try { Session?.Update(); }
        catch (Exception failure) { ReportFailure(failure); }
    }

    // The session can throw on every frame and a log line per frame would bury
    // everything. Each distinct failure is reported once, up to MaxReportedFailures.
    private static void ReportFailure(Exception failure)
    {
        // A failure's identity is its type name plus its message, and Add returns false for one
        // already seen. The count is checked first, so once 20 keys are stored, even a new failure
        // is neither stored nor logged.
        if (ReportedFailures.Count >= MaxReportedFailures || !ReportedFailures.Add(failure.GetType().FullName + ": " + failure.Message))
            return;
        Log("update failed (each distinct failure reported once): " + failure);
        if (ReportedFailures.Count == MaxReportedFailures)
            Log(MaxReportedFailures + " distinct update failures reported; further ones are not logged");
    }
}
