/*
 * Finds where a lobby button can sit beside an anchor box, stepping right past occupied boxes
 * until a slot of at least MinWidth fits before rightEdge. Anchor picks that anchor from the
 * clothes box, then a remembered box, then the template for remote players, then the lowest gear
 * box. Place applies only the clothes-then-template part of that order itself.
 */
namespace TeamModVersions;

using System;
using System.Collections.Generic;

internal static class ButtonLayout
{
    internal const string Caption = "模组对照";
    internal const float Gap = 4f;
    internal const float MinWidth = 60f;

    internal static LobbyButtonPlan? Place(ulong player, bool local, ButtonBox? clothes, ButtonBox? template,
        float rightEdge, IReadOnlyList<ButtonBox> occupied)
    {
        if (player == 0 || !float.IsFinite(rightEdge))
        {
            return null;
        }

        // A local player never falls back to the template, so a missing clothes box leaves no
        // anchor.
        var anchor = clothes != null && clothes.Value.Valid ? clothes : local ? null : template;
        if (anchor is not { Valid: true } b)
        {
            return null;
        }

        // An anchor 32 high gives a height of 24 and a desired width of 78.
        var height = Math.Clamp(b.Height * 0.75f, 20f, 28f);
        var desired = Math.Clamp(3.25f * height, 68f, 92f);
        var left = b.Right + Gap;
        var bottom = b.Bottom;
        while (left + MinWidth <= rightEdge)
        {
            var blocker = rightEdge;
            var next = left;
            foreach (var o in occupied)
            {
                // Only valid boxes that overlap the button's band, widened by Gap, and reach right
                // of left can block it.
                if (!o.Valid || o.Top + Gap <= bottom || o.Bottom - Gap >= bottom + height || o.Right + Gap <= left)
                {
                    continue;
                }

                blocker = Math.Min(blocker, o.Left - Gap);
                if (o.Left - Gap < left + MinWidth)
                {
                    // A box that leaves less than MinWidth pushes the next attempt past its right
                    // edge.
                    next = Math.Max(next, o.Right + Gap);
                }
            }

            if (blocker - left >= MinWidth)
            {
                return new LobbyButtonPlan(player, new ButtonBox(left, bottom, Math.Min(left + desired, blocker), bottom + height));
            }

            // Without rightward progress the search ends rather than repeating.
            if (next <= left)
            {
                break;
            }

            left = next;
        }

        return null;
    }

    // The bottom-most valid gear box, the left-most among near-equal bottoms, stands in as the anchor.
    internal static ButtonBox? StandIn(IReadOnlyList<ButtonBox> gear)
    {
        ButtonBox? best = null;
        foreach (var g in gear)
        {
            if (!g.Valid)
            {
                continue;
            }

            // A later box replaces best only if it is more than 0.5 lower, or within 0.5 and
            // further left; otherwise the earlier one stays.
            if (best is { } b
                && !(g.Bottom < b.Bottom - 0.5f || (Math.Abs(g.Bottom - b.Bottom) <= 0.5f && g.Left < b.Left)))
            {
                continue;
            }

            best = g;
        }

        return best;
    }

    internal static ButtonBox? Anchor(bool local, ButtonBox? clothes, ButtonBox? remembered,
        IReadOnlyList<ButtonBox> gear, ButtonBox? template)
    {
        if (clothes is { } c && c.Valid)
        {
            return c;
        }

        if (remembered is { } r && r.Valid)
        {
            return r;
        }

        if (!local && template is { } t && t.Valid)
        {
            return t;
        }

        return StandIn(gear);
    }
}
