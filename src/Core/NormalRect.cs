/*
 * A rectangle as fractions of the screen from its top left, as the page reports the window, and the
 * test of whether a point in a mask's local space falls inside it.
 */
namespace FieldGuide.Core;

/// <summary>Left, top, width and height, each a fraction of the screen.</summary>
public readonly record struct NormalRect(double X, double Y, double W, double H)
{
    /// <summary>
    /// The point is in the mask's local space, as Unity gives it: origin at the pivot, y up. It is
    /// turned into a fraction from the top left before it is compared, edges included.
    /// </summary>
    public bool ContainsLocalPoint(double localX, double localY, double width, double height, double pivotX, double pivotY)
    {
        var nx = localX / width + pivotX;
        var ny = 1 - (localY / height + pivotY);
        return X <= nx && nx <= X + W && Y <= ny && ny <= Y + H;
    }
}

/// <summary>
/// The window's area, as long as the page keeps reporting it.
/// </summary>
/// <remarks>
/// Like the drag hold: a page that reloads or hangs cannot leave a dead rectangle on the game
/// screen, because the area lapses once it has not been heard for <see cref="AreaHolds"/> seconds.
/// The page re-reports it while the window is shown.
/// </remarks>
public sealed class ClickArea
{
    public const float AreaHolds = 3f;

    private NormalRect? _area;
    private float _heardAt;

    public void Heard(NormalRect area, float now)
    {
        _area = area;
        _heardAt = now;
    }

    /// <summary>The area while it was heard at most three seconds ago, else null.</summary>
    public NormalRect? At(float now) => now - _heardAt <= AreaHolds ? _area : null;

    public void Forget() => _area = null;
}
