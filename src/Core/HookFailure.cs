/*
 * Recognises the lines that the hook installers write when a hook cannot be installed, so the log
 * can raise them to error level.
 */
namespace FieldGuide.Core;

using System;

public static class HookFailure
{
    /// <summary>InputGate and PageMessages start every failed hook's line this way.</summary>
    public const string Start = "could not hook";

    public static bool Is(string message) => message.StartsWith(Start, StringComparison.Ordinal);
}
