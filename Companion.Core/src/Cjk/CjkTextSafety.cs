using System.Globalization;

namespace Companion.Core.Cjk;

public static class CjkTextSafety
{
    /// <summary>
    /// A label may hold letters (Hangul, Han, kana, Latin and the rest), marks, digits, spaces and
    /// punctuation. Controls, format characters such as bidi overrides and zero-width joiners,
    /// private-use and unassigned code points, and lone surrogates are refused.
    /// </summary>
    public static bool IsValidLabel(string? label)
    {
        if (string.IsNullOrWhiteSpace(label) || !label.IsNormalized()) return false;
        for (var i = 0; i < label.Length; i += char.IsSurrogatePair(label, i) ? 2 : 1)
        {
            if (char.IsSurrogate(label[i]) && !char.IsSurrogatePair(label, i)) return false;
            switch (CharUnicodeInfo.GetUnicodeCategory(label, i))
            {
                case UnicodeCategory.Control or UnicodeCategory.Format or UnicodeCategory.PrivateUse or UnicodeCategory.OtherNotAssigned
                    or UnicodeCategory.Surrogate or UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator:
                    return false;
            }
            if (char.IsWhiteSpace(label[i]) && label[i] != ' ') return false;
        }
        return true;
    }
}
