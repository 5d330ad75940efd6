/*
 * Picks the next focusable cell for directional input and turns analog stick positions into single
 * directions. Next works over cells spread across two facing pages; Row is a cell's top edge,
 * growing downward, and X its horizontal centre, as PassportPage fills them. DirectionLatch keeps
 * state between reads, so a held stick doesn't flicker between two directions.
 */
using System;
using System.Collections.Generic;

namespace EmotePersonalityOverhaul;

internal class NavigationCell
{
    internal float X;
    /// <summary>
    /// Rows are compared by exact float equality, so cells that should share a row need identical
    /// Row values.
    /// </summary>
    internal float Row;
    internal bool OnLeft;
}

internal static class PassportNavigation
{
    /// <summary>
    /// Returns null when nothing lies in the asked direction; column is the remembered X that
    /// breaks ties between vertical candidates.
    /// </summary>
    internal static T Next<T>(List<T> cells, T from, int dx, int dy, float column) where T : NavigationCell
    {
        T best = null;
        float distance = float.MaxValue;
        if (dx != 0)
        {
            // Sideways along the same row of the same page first.
            foreach (T cell in cells)
            {
                float ahead = dx * (cell.X - from.X);
                if (cell.OnLeft == from.OnLeft && cell.Row == from.Row && ahead > 0 && ahead < distance)
                {
                    best = cell; distance = ahead;
                }
            }
            // A miss while moving outward (left on the left page, right on the right page) returns
            // null; only a move toward the spine crosses over.
            if (best != null || dx > 0 != from.OnLeft) return best;
            // Across the spine: the nearest row of the facing page, the cell closest to the spine on a tie.
            foreach (T cell in cells)
            {
                if (cell.OnLeft == from.OnLeft) continue;
                float rows = Math.Abs(cell.Row - from.Row);
                // Ties on row distance go to the smallest dx·X, which for dx = +1 is the leftmost
                // cell of the right page and for dx = -1 the rightmost cell of the left page.
                if (rows < distance || rows == distance && best != null && dx * cell.X < dx * best.X)
                {
                    best = cell; distance = rows;
                }
            }
            return best;
        }
        if (dy == 0) return null;
        float drift = float.MaxValue;
        foreach (T cell in cells)
        {
            float ahead = dy * (cell.Row - from.Row);
            if (cell.OnLeft != from.OnLeft || ahead <= 0) continue;
            float offset = Math.Abs(cell.X - column);
            // The nearest row ahead wins; within that row the cell whose X is closest to column
            // wins, so moving down from X 300 prefers X 310 over X 100.
            if (ahead < distance || ahead == distance && offset < drift)
            {
                best = cell; distance = ahead; drift = offset;
            }
        }
        return best;
    }
}

// Turns a stick position into one direction, holding it while the stick stays near it.
internal sealed class DirectionLatch
{
    private Direction previous;

    /// <summary>
    /// A new direction needs one axis at 0.56 or more. A held direction stays while its axis is at
    /// least 0.36 and the other axis is under it plus 0.18: held Right at (0.4, 0.5) stays Right,
    /// because 0.5 &lt; 0.58.
    /// </summary>
    internal Direction Read(float x, float y)
    {
        float ax = Math.Abs(x), ay = Math.Abs(y);
        Direction horizontal = x < 0 ? Direction.Left : Direction.Right;
        Direction vertical = y < 0 ? Direction.Down : Direction.Up;
        if (previous == horizontal && ax >= 0.36f && ay < ax + 0.18f) return previous;
        if (previous == vertical && ay >= 0.36f && ax < ay + 0.18f) return previous;
        // Below the threshold the latch drops to None, so the next direction must clear 0.56
        // again.
        if (Math.Max(ax, ay) < 0.56f) return previous = Direction.None;
        return previous = ax > ay ? horizontal : vertical;
    }

    internal void Reset() => previous = Direction.None;
}
