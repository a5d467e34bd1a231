/*
 * Bounds the site's text scale to 50 to 150 percent, with 80 as the default, and clamps any value
 * into that range.
 */
namespace FieldGuide.Core;

using System;

/// <summary>
/// How big the site's text is, as a percentage of its own size.
/// </summary>
public static class TextSize
{
    public const int Min = 50;
    public const int Max = 150;
    public const int Default = 80;

    public static int Clamp(int percent) => Math.Clamp(percent, Min, Max);
}
