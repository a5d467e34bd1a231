/*
 * Harmony hooks on the game's hotkey manager and on the web UI raycast check read static state
 * that the rest of the mod writes through SetArea, SetDragging and BlockHotkeys. Apply has to run
 * before any hook takes effect. Each hook is installed separately, so one that cannot be found
 * still leaves the other working. IsPointerOver is only refreshed by the raycast hook, so it
 * reflects the last mouse event that reached ValidateRaycast.
 */
using System;
using FieldGuide.Core;
using HarmonyLib;
using UnityEngine;

namespace FieldGuide.Adapters;

// While the Field Guide window is open it has to own the mouse over it, and the
// keyboard while the user types in it.
//
// RouteClicksToWindow claims clicks that land on the window's rectangle, and all
// clicks while the window is dragged.
//
// BlockHotkeys stops the game's hotkeys while the user is typing. After each
// release they stay blocked for one more frame.
internal static class InputGate
{
    /// <summary>
    /// The last frame on which hotkeys are still skipped after typing stops; -1 means no extra
    /// frame is pending.
    /// </summary>
    private static int _blockedThroughFrame = -1;
    private static NormalRect? _area;
    private static bool _isDragging;
    private static bool _isBlockingHotkeys;
    private static bool _hasReportedFailure;

    private static Action<string> _log = delegate { };

    public static bool IsPointerOver { get; private set; }

    public static void Apply(Harmony harmony, Action<string> log)
    {
        _log = log;

        // A prefix that returns false skips HotKeyManager.Update entirely for that frame.
        Patch(harmony, typeof(global::GameCore.HotUpdate.Battle.Show.HotKeyManager), "Update", prefix: nameof(SkipWhileBlocked),
              done: "hotkeys are blocked while typing in the Field Guide",
              consequence: "keys typed in the Field Guide will also reach the game");
        // A postfix runs after the game's own check, so it can only widen what the layer claims by
        // overriding __result.
        Patch(harmony, typeof(global::GameCore.HotUpdate.ReduxUI.WebUILayer), "ValidateRaycast",
              postfix: nameof(RouteClicksToWindow),
              done: "clicks over the Field Guide go to it",
              consequence: "clicks on the Field Guide window will fall through to the game");
    }

    // null means the window is closed or its size is not known; the pointer is
    // then not over it.
    public static void SetArea(NormalRect? area)
    {
        _area = area;
        // Cleared here because RouteClicksToWindow returns early without touching IsPointerOver
        // when there is no area.
        if (area == null) IsPointerOver = false;
    }

    public static void SetDragging(bool isDragging) { _isDragging = isDragging; }

    public static void BlockHotkeys(bool isBlocking)
    {
        // The extra frame is set only on the change from blocking to not blocking. Example: a
        // release in frame 100 sets this to 101, so hotkeys stay skipped in frames 100 and 101 and
        // run again from frame 102.
        if (_isBlockingHotkeys && !isBlocking) _blockedThroughFrame = Time.frameCount + 1;
        _isBlockingHotkeys = isBlocking;
    }

    // Each hook fails on its own: none of them may take another down with it when the
    // game's assembly changes between releases.
    private static void Patch(Harmony harmony, Type type, string method, string? prefix = null, string? postfix = null,
                              string done = "", string consequence = "")
    {
        try
        {
            harmony.Patch(AccessTools.Method(type, method),
                          prefix: prefix == null ? null : new HarmonyMethod(typeof(InputGate), prefix),
                          postfix: postfix == null ? null : new HarmonyMethod(typeof(InputGate), postfix));
            _log(done);
        }
        catch (Exception failure) { _log("could not hook " + type.Name + "." + method + ", " + consequence + ": " + failure.Message); }
    }

    /// <summary>
    /// Returns true, which lets the game's Update run, only when not typing and the extra frame has
    /// passed.
    /// </summary>
    private static bool SkipWhileBlocked() { return !_isBlockingHotkeys && Time.frameCount > _blockedThroughFrame; }

    // If the hook throws the click is left to the game rather than thrown at its would-be
    // caller, and the failure is reported once: this runs on every mouse event.
    private static void RouteClicksToWindow(global::GameCore.HotUpdate.ReduxUI.WebUILayer __instance, Vector2 screenPoint, Camera? eventCamera,
                                            ref bool __result)
    {
        // While dragging, every click is claimed whatever the area, so a drag that leaves the
        // window keeps its events.
        if (_isDragging)
        {
            __result = true;
            return;
        }
        // With no area, the game's own result is left as it was.
        if (_area is not NormalRect area) return;

        try
        {
            IsPointerOver = IsOver(__instance, screenPoint, eventCamera, area);
            // __result is only ever set to true and never to false, so clicks the layer already
            // claims stay claimed.
            if (IsPointerOver) __result = true;
        }
        catch (Exception failure) { ReportFailureOnce(failure); }
    }

    // Compares with the window rectangle in the local space of the layer's static
    // mask, using the mask's size and pivot.
    private static bool IsOver(global::GameCore.HotUpdate.ReduxUI.WebUILayer layer, Vector2 screenPoint, Camera? eventCamera, NormalRect area)
    {
        RectTransform? maskRect = layer.cachedStaticMask?.Rect;
        // The point counts as outside when the layer has no static mask or the screen point cannot
        // be projected onto the mask's plane.
        if (maskRect == null || !RectTransformUtility.ScreenPointToLocalPointInRectangle(maskRect, screenPoint, eventCamera, out Vector2 localPoint))
            return false;
        Rect rect = maskRect.rect;
        Vector2 pivot = maskRect.pivot;
        return area.ContainsLocalPoint(localPoint.x, localPoint.y, rect.width, rect.height, pivot.x, pivot.y);
    }

    private static void ReportFailureOnce(Exception failure)
    {
        // A single flag for the whole session: after the first report, every later failure is
        // silent.
        if (_hasReportedFailure) return;
        _hasReportedFailure = true;
        _log("checking a click against the Field Guide window failed (reported once), the game decides where it goes: " + failure.Message);
    }
}
