/*
 * Converts between bytes and base64url text, which has no padding and uses - and _ in place of +
 * and /.
 */
namespace LorvoLix.Core.Licensing;

internal static class Base64Url
{
    public static string Encode(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] Decode(ReadOnlySpan<char> value)
    {
        string text = new string(value).Replace('-', '+').Replace('_', '/');
        // Restores the padding; a length of 1 mod 4 cannot come from encoding, so it is rejected.
        text = (text.Length % 4) switch
        {
            2 => text + "==",
            3 => text + "=",
            0 => text,
            _ => throw new FormatException("invalid base64url length"),
        };
        return Convert.FromBase64String(text);
    }
}
