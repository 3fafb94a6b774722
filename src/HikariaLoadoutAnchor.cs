/*
 * Computes a fallback position from a text template's pivot and rect height and a card's scale and
 * height; z is always zero.
 */
using TMPro;
using UnityEngine;

namespace TeamModVersions;

internal static class HikariaLoadoutAnchor
{
    internal static Vector3 Fallback(TextMeshPro template, RectTransform card)
    {
        RectTransform rt = template.rectTransform;
        Vector2 pivot = rt.pivot;
        Vector3 localScale = card.localScale;
        // With pivot.x 0.5 and scale 1, x is 1525 - 500 = 1025.
        float x = 1525f - pivot.x * 1000f * localScale.x;
        float y = -515f + ((1f - pivot.y) * rt.rect.height - card.sizeDelta.y) * localScale.y;
        return new Vector3(x, y, 0f);
    }
}
