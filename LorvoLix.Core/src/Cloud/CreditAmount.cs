/*
 * Turns a JSON property, a JSON element or a string into a decimal amount, each overload narrowing
 * to the next: first a property lookup, then the element's kind, then invariant-culture text
 * parsing.
 */
using System.Globalization;
using System.Text.Json;

namespace LorvoLix.Core.Cloud;

/// <summary>
/// <para>
/// Money from the cloud API — the single parser for the amounts its responses carry.
/// Strings are parsed directly into <see cref="decimal"/> with the invariant culture, and
/// JSON numbers are read as decimals without passing through a float.
/// </para>
/// <para>
/// <c>null</c> means <b>missing or unparsable</b> — which a caller must treat as failure,
/// never as zero.
/// </para>
/// </summary>
public static class CreditAmount
{
    public static decimal? Parse(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var el) ? Parse(el) : null;

    public static decimal? Parse(JsonElement value)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.String:
                return Parse(value.GetString());
            case JsonValueKind.Number:
                // A number too large for decimal fails TryGetDecimal and becomes null rather than
                // throwing.
                return value.TryGetDecimal(out var d) ? d : null;
            default:
                return null;
        }
    }

    public static decimal? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // NumberStyles.Number allows a sign, thousands separators and a decimal point but no
        // exponent, so "1,250.50" gives 1250.50 and "1e3" gives null.
        return decimal.TryParse(text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var d)
            ? d
            : null;
    }
}
