/*
 * The lookup hotkey's two rules: when a press counts, and how the key's name reads in the tip.
 */
namespace FieldGuide.Core;

using System;
using System.Collections.Generic;

public static class Hotkey
{
    private static readonly Dictionary<string, string> Punctuation = new()
    {
        ["Slash"] = "/", ["Backslash"] = "\\", ["Quote"] = "'", ["BackQuote"] = "`", ["Comma"] = ",",
        ["Period"] = ".", ["Minus"] = "-", ["Equals"] = "=", ["Semicolon"] = ";", ["LeftBracket"] = "[",
        ["RightBracket"] = "]",
    };

    /// <summary>
    /// Enabled, down this frame and not typing. Each question is asked only when the one before
    /// passed, so the typing check costs nothing while the key is up.
    /// </summary>
    public static bool Fires(bool isEnabled, Func<bool> isDown, Func<bool> isTyping) =>
        isEnabled && isDown() && !isTyping();

    /// <summary>
    /// What the tip shows for a key code's name: "" for None, "/" for Slash, "5" for Alpha5, the
    /// character of the other punctuation keys, and any other name as it is.
    /// </summary>
    public static string Name(string keyCodeName)
    {
        if (keyCodeName == "None") return "";
        if (Punctuation.TryGetValue(keyCodeName, out var character)) return character;
        return keyCodeName.Length == 6 && keyCodeName.StartsWith("Alpha", StringComparison.Ordinal)
            ? keyCodeName[5..]
            : keyCodeName;
    }
}
