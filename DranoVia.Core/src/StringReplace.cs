#if NETFRAMEWORK
using System.Text;

namespace DranoVia.Core;

/// <summary>
/// net48 lacks string.Replace with a StringComparison, which ModelPlacements uses for view
/// patterns; this gives it the same behaviour there.
/// </summary>
internal static class StringReplace
{
    public static string Replace(this string text, string oldValue, string newValue, StringComparison comparison)
    {
        var result = new StringBuilder();
        var start = 0;
        int found;
        while ((found = text.IndexOf(oldValue, start, comparison)) >= 0)
        {
            result.Append(text, start, found - start).Append(newValue);
            start = found + oldValue.Length;
        }
        return result.Append(text, start, text.Length - start).ToString();
    }
}
#endif
