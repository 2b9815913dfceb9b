/*
 * Speaks the online voice's request language. RatePercent turns the reading-speed slider position
 * into the SSML prosody rate, so the voice itself speaks at the multiplier the speed curve names;
 * Document wraps one piece of text, escaped and rid of the control characters the service refuses,
 * in the voice and rate it is read with.
 */
using System.Globalization;
using System.Security;
using System.Text;

namespace LorvoLix.Core.Tts.Edge;

/// <summary>
/// The SSML the online voice is sent, and the rate it is spoken at.
/// </summary>
public static class EdgeSsml
{
    /// <summary>
    /// The prosody rate, in percent over normal pace, for a normalized slider position: 0 at the
    /// middle, -50 at the slowest, +100 at the edge engine's fastest.
    /// </summary>
    public static int RatePercent(float normalizedRate) =>
        (int)Math.Round((ReadingSpeed.Multiplier(normalizedRate, ReadingSpeed.FastestEdge) - 1.0) * 100.0);

    /// <summary>The rate as SSML writes it, such as "+25%" or "-10%".</summary>
    public static string Rate(int ratePercent) =>
        (ratePercent >= 0 ? "+" : "") + ratePercent.ToString(CultureInfo.InvariantCulture) + "%";

    /// <summary>One SSML document: the text in one voice, language and rate.</summary>
    public static string Document(string text, string voice, string language, int ratePercent) =>
        $"<speak version='1.0' xmlns='http://www.w3.org/2001/10/synthesis' xml:lang='{SecurityElement.Escape(language)}'>"
        + $"<voice name='{SecurityElement.Escape(voice)}'><prosody pitch='+0Hz' rate='{Rate(ratePercent)}' volume='+0%'>"
        + SecurityElement.Escape(Speakable(text))
        + "</prosody></voice></speak>";

    /// <summary>
    /// The text with the control characters the service refuses (vertical tab and the like, common
    /// in text recognized from PDFs) turned into spaces, so the request is not rejected.
    /// </summary>
    public static string Speakable(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (char c in text)
            sb.Append(c is < ' ' and not '\t' and not '\n' and not '\r' ? ' ' : c);
        return sb.ToString();
    }
}
