/*
 * Quotes text as a JavaScript string literal that is also valid JSON, so the same literal can be
 * evaluated in the page or parsed as a view payload.
 */
namespace FieldGuide.Core;

using System.Text;

public static class JsText
{
    /// <summary>
    /// Double-quoted, with quotes, backslashes and control characters escaped, and U+2028 and
    /// U+2029 too: older JavaScript ends a string at those line separators.
    /// </summary>
    public static string Literal(string text)
    {
        var quoted = new StringBuilder(text.Length + 2).Append('"');
        foreach (var c in text)
        {
            switch (c)
            {
                case '"': quoted.Append("\\\""); break;
                case '\\': quoted.Append("\\\\"); break;
                case '\n': quoted.Append("\\n"); break;
                case '\r': quoted.Append("\\r"); break;
                case '\t': quoted.Append("\\t"); break;
                case < ' ' or '\u2028' or '\u2029': quoted.Append("\\u").Append(((int)c).ToString("x4")); break;
                default: quoted.Append(c); break;
            }
        }
        return quoted.Append('"').ToString();
    }
}
