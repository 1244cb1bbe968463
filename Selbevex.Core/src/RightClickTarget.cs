/*
 * Chooses which context menu a right-click opens, from the selection area, the pointer position
 * and whether a clip lies under it.
 */
namespace Selbevex.Core;

public static class RightClickTarget
{
    public static RightClickMenu Decide(TimeSelection area, int pointerTick, int pointerRow, bool onRuler,
        bool clipUnderPointer, bool areaIsOnlyThatClip)
    {
        bool inside = IsInside(area, pointerTick, pointerRow, onRuler);
        // The clip menu wins unless the pointer is inside an area that holds more than that clip.
        if (clipUnderPointer && (!inside || areaIsOnlyThatClip))
        {
            return RightClickMenu.Clip;
        }

        return inside ? RightClickMenu.Area : RightClickMenu.None;
    }

    /// <summary>
    /// On the ruler only the tick range matters; elsewhere the row must be covered as well.
    /// </summary>
    public static bool IsInside(TimeSelection area, int pointerTick, int pointerRow, bool onRuler)
        => !area.IsEmpty && area.ContainsTick(pointerTick) && (onRuler || area.CoversRow(pointerRow));
}
