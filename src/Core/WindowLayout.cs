/*
 * Holds the window rectangle as fractions of the screen. It reads the rectangle from config text,
 * writes it back, and reports it to the page as JSON. Every incoming rectangle passes through
 * Clamp.
 */
namespace FieldGuide.Core;

using System;
using System.Linq;

/// <summary>
/// Where the window sits, and how big it is, as fractions of the screen.
/// </summary>
/// <remarks>
/// The size and position the window is saved and restored at. Normalised rather than in pixels, so
/// the same layout means the same proportion of whatever the game is rendered at.
/// </remarks>
public readonly record struct WindowLayout(double X, double Y, double W, double H)
{
    public const double MinW = 0.15;

    public const double MinH = 0.20;

    public static readonly WindowLayout Default = new(0.60, 0.08, 0.36, 0.80);

    /// <summary>Back from the comma-separated text the config entry holds.</summary>
    public static WindowLayout Parse(string? text)
    {
        // Null or unparseable text falls back to Default instead of failing.
        if (text is null || !PageCommand.TryRect(text.Trim(), out var rect)) return Default;
        return Clamp(rect);
    }

    /// <summary>Kept fully onscreen, and never thinner or shorter than the controls need.</summary>
    public static WindowLayout Clamp(NormalRect rect)
    {
        // Size is clamped before position because the position limits depend on it. For example, X
        // 0.9 with W 0.3 keeps W at 0.3 and moves X to 0.7.
        var w = Math.Clamp(rect.W, MinW, 1);
        var h = Math.Clamp(rect.H, MinH, 1);
        return new WindowLayout(
            Math.Clamp(rect.X, 0, 1 - w),
            Math.Clamp(rect.Y, 0, 1 - h),
            w, h);
    }

    /// <summary>Comma-separated, four decimal places, which round-trips anything the clamps produce.</summary>
    public string Format() => string.Join(",", new[] {X, Y, W, H}.Select(Round));

    /// <summary>The page's payload, as a JSON object.</summary>
    public string Json() =>
        "{\"x\":" + Round(X) + ",\"y\":" + Round(Y) + ",\"w\":" + Round(W) + ",\"h\":" + Round(H) + "}";

    /// <summary>
    /// Invariant culture keeps the decimal point a dot, so a locale that uses decimal commas cannot
    /// break the comma-separated text. Trailing zeros are dropped, so 0.60 becomes 0.6.
    /// </summary>
    private static string Round(double value) =>
        Math.Round(value, 4).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
}
