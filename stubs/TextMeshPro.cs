// Stand-in for TextMeshPro (TMPro): a text component that stores what is set on it. GetParsedText
// strips rich-text tags, GetPreferredValues estimates a size from the parsed text, and textInfo
// stays as for a text that was never rendered (characterCount 0).
using System.Text.RegularExpressions;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace TMPro;

[Flags]
public enum FontStyles { Normal = 0, Bold = 1, UpperCase = 16 }

public enum TextOverflowModes { Overflow, Truncate }

public enum TextAlignmentOptions { BottomLeft, Center }

public enum TMP_TextElementType { Character }

public struct TMP_CharacterInfo
{
    public TMP_TextElementType elementType;
    public bool isVisible;
    public int index;
    public int stringLength;
    public char character;
    public Color32 color;
}

public sealed class TMP_TextInfo
{
    public int characterCount;
    public Il2CppReferenceArray<TMP_CharacterInfo> characterInfo = new([]);
}

public class TMP_Text : MonoBehaviour
{
    private static readonly Regex Tag = new("<[^<>]*>");

    public TMP_Text(IntPtr pointer) : base(pointer) { }

    public string text { get => Get(""); set => Set(value); }
    public TMP_TextInfo textInfo => new();
    public Color color { get => Get(Color.white); set => Set(value); }
    public FontStyles fontStyle { get => Get(FontStyles.Normal); set => Set(value); }
    public float fontSize { get => Get(36f); set => Set(value); }
    public float fontSizeMin { get => Get(18f); set => Set(value); }
    public float fontSizeMax { get => Get(72f); set => Set(value); }
    public bool enableAutoSizing { get => Get(false); set => Set(value); }
    public bool richText { get => Get(true); set => Set(value); }
    public bool enableWordWrapping { get => Get(true); set => Set(value); }
    public TextOverflowModes overflowMode { get => Get(TextOverflowModes.Overflow); set => Set(value); }
    public TextAlignmentOptions alignment { get => Get(TextAlignmentOptions.BottomLeft); set => Set(value); }
    public Vector4 margin { get => Get(Vector4.zero); set => Set(value); }
    public Color32 outlineColor { get => Get(new Color32(0, 0, 0, 255)); set => Set(value); }
    public float outlineWidth { get => Get(0f); set => Set(value); }
    public RectTransform rectTransform => (RectTransform)transform;
    public Renderer renderer => GetComponent<Renderer>();

    public string GetParsedText() => richText ? Tag.Replace(text, "") : text;

    // Wide (CJK) characters take the font size, others a little over half; lines are 1.2 high.
    public Vector2 GetPreferredValues(string value)
    {
        var lines = (richText ? Tag.Replace(value, "") : value).Split('\n');
        return new(lines.Max(l => l.Sum(c => c >= 0x2E80 ? fontSize : fontSize * 0.55f)), lines.Length * fontSize * 1.2f);
    }

    // Nothing is rendered here, so there is no mesh to update.
    public void ForceMeshUpdate(bool ignoreActiveState, bool forceTextReparsing) { }
}

public sealed class TextMeshPro : TMP_Text
{
    public TextMeshPro(IntPtr pointer) : base(pointer) { }
}
