/*
 * Choices for which copy of the guide site to use. The explicit numbers keep a stored value's
 * meaning tied to its member, not to its position.
 */
namespace FieldGuide.Core;

public enum SiteSource
{
    Auto = 0,
    Online = 1,
    Offline = 2,
}
