/*
 * Packs grayscale line crops into one tall sheet for a single recognizer pass and maps the
 * recognized words back to the crops. Build picks a gap from the median crop height, centres each
 * crop in its own slot, and fills the band around it with that crop's border median; EncodePng
 * turns the sheet into an 8-bit grayscale PNG. Readings then gives each TSV word to the slot whose
 * padded range holds its vertical midpoint, so results line up index for index with the crops
 * given to Build.
 */
using System.Text;
using SixLabors.ImageSharp;

namespace LorvoLix.Core.Ocr;

/// <summary>
/// One pack of Latin line crops, ready to be read as a single image.
///
/// The pitfall this guards: a crop thinner than ~60px is unreadable to the
/// recogniser, and the padding added to clear that floor crosses into the
/// neighbouring row of caption. Stacking the crops separates neighbours by
/// blank rows instead, and padding out to the sheet's width keeps its mean
/// colour from shifting the recogniser's binarisation running down it, so it
/// reads every slice as it would in isolation. Widening past the recogniser's
/// floor is the point rather than a side effect to guard against: it is what
/// lets a short caption like "Only now." be read at all.
/// </summary>
public sealed class OcrCropSheet
{
    /// <summary>
    /// Blank rows between stacked crops, scaled with caption height. A flat
    /// value would punish the broadcast renders the sheet is really for (hundreds
    /// of pixels tall) only to spare the padded crops, which lose their
    /// separation before they get here anyway: padding reaches the same height.
    /// Proportion still splits two long crops a recogniser would merge.
    /// </summary>
    public const double GapFactor = 1.5;

    private OcrCropSheet(byte[] pixels, int width, int height, IReadOnlyList<RowRange> slots, int gap)
    {
        Pixels = pixels;
        Width = width;
        Height = height;
        Slots = slots;
        GapRows = gap;
    }

    public byte[] Pixels { get; }

    public int Width { get; }

    public int Height { get; }

    public IReadOnlyList<RowRange> Slots { get; }

    public int GapRows { get; }

    /// <summary>
    /// The blank rows standing between two crops: <see cref="GapFactor"/> times
    /// the median crop height, clamped to a band that holds at every scale.
    ///
    /// Too small a gap lets one crop's descenders lean into the next and the
    /// recogniser reads through them (the "el        planet           orld
    /// paging"). Too large a sheet is not always better either: 200px worked
    /// on the dense top block but is tall enough that the separate lone-line
    /// slots caught descender lean-in the stacked gap hid.
    /// </summary>
    public static double Gap(double medianCropHeight)
        => Math.Min(200, Math.Max(8, Math.Round(medianCropHeight * GapFactor, MidpointRounding.AwayFromZero)));

    /// <summary>
    /// Stack the crops centred, each over a backdrop of its own perimeter's
    /// median, separated by the recogniser's gap - a multiple of the
    /// median crop height.
    /// </summary>
    public static OcrCropSheet? Build(IReadOnlyList<GrayCrop> crops)
    {
        if (crops.Count == 0)
            return null;

        var heights = crops.Select(c => c.Height).OrderBy(h => h).ToList();
        // For even counts this is the upper median: heights 20, 30, 40, 50 pick 40, a gap of 60;
        // Gap clamps so a median of 4 still gets 8 rows and 200 gets 200, not 300.
        int gap = (int)Gap(heights[heights.Count / 2]);
        int width = crops.Max(c => c.Width) + gap * 2;
        // One gap on each side of the widest crop, and a gap above, between and below: crops
        // 100x20 and 80x30 give gap 45, width 190 and height 45+20+45+30+45 = 185.
        int height = crops.Aggregate(gap, (sum, crop) => sum + crop.Height + gap);
        if (width <= 0 || height <= 0)
            return null;

        var pixels = new byte[width * height];
        // White first, so the rows no band reaches, about half a gap at the top and bottom, stay
        // white.
        Array.Fill(pixels, (byte)255);
        var slots = new List<RowRange>(crops.Count);

        int y = gap;
        foreach (var crop in crops)
        {
            // Recolour each crop's whole sheet slot (its own gap either
            // side included), so the slots above and below a band-local
            // caption match and the recogniser stops drawing the
            // layout's darkest colour over all of them.
            int band = y - gap / 2;
            // Each band starts half a gap above its crop and is crop height plus gap tall, so
            // consecutive bands abut without overlap; the Min keeps the fill inside the array.
            int bandHeight = crop.Height + gap;
            Array.Fill(pixels, Background(crop), band * width, Math.Min(bandHeight, height - band) * width);

            // Integer halving centres the crop, with an odd leftover column going to its right.
            int x = (width - crop.Width) / 2;
            for (int row = 0; row < crop.Height; row++)
                Array.Copy(crop.Pixels, row * crop.Width, pixels, (y + row) * width + x, crop.Width);
            // Slots hold only the crop's own rows, not the gap, in the crops' order.
            slots.Add(new RowRange(y, y + crop.Height));
            y += crop.Height + gap;
        }

        return new OcrCropSheet(pixels, width, height, slots, gap);
    }

    /// <summary>Encode the sheet through the same entry point the live recogniser does.</summary>
    public byte[] EncodePng()
    {
        // Pixels holds exactly Width times Height bytes, the size an L8 image of that shape needs.
        using var image = SixLabors.ImageSharp.Image.LoadPixelData<SixLabors.ImageSharp.PixelFormats.L8>(Pixels, Width, Height);
        using var stream = new MemoryStream();
        image.SaveAsPng(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Which recognised words lie inside each slot, in reading order. Words are
    /// assigned by their vertical midline, so a word whose ink strays onto the
    /// gap still belongs to its row. The value is the row's mean word
    /// confidence - word-level, like every other crop's.
    ///
    /// A row left with no words is <c>null</c>: the recogniser over-merged
    /// lines and this slot lost its own - possibly to a neighbour's word that
    /// fell into it.
    /// </summary>
    public IReadOnlyList<OcrLatinNoiseRepair.Reading> Readings(string tsv)
    {
        var found = Slots.Select(_ => new List<(string Text, double Confidence)>()).ToArray();
        // With half a gap of tolerance, neighbouring slot windows meet without overlapping, so a
        // midpoint matches at most one slot; words beyond the outermost windows are dropped.
        double tolerance = GapRows / 2.0;

        foreach (var row in OcrLatinNoiseRepair.ParseRows(tsv))
        {
            // Rows without any letter or digit, such as stray punctuation, never reach a slot or
            // its confidence average.
            if (!row.Text.EnumerateRunes().Any(r => Rune.IsLetter(r) || Rune.IsNumber(r)))
                continue;
            double mid = row.Box.MidY;
            for (int i = 0; i < Slots.Count; i++)
            {
                if (mid < Slots[i].Start - tolerance || mid >= Slots[i].End + tolerance)
                    continue;
                found[i].Add((row.Text, row.Confidence));
                break;
            }
        }

        // One entry per slot, words joined by single spaces in the order the TSV rows were parsed.
        return found
            .Select(words => words.Count == 0
                ? (OcrLatinNoiseRepair.Reading)null
                : new OcrLatinNoiseRepair.Reading(string.Join(' ', words.Select(w => w.Text)), words.Average(w => w.Confidence)))
            .ToList();
    }

    /// <summary>
    /// The sheet's backdrop for one crop's band: the crop's own median
    /// perimeter pixel, so the whole band carries one colour and one brightness.
    ///
    /// Band-local backgrounds exist because a layout also fits many unrelated
    /// lines, so no single sheet-wide number describes a crop's surroundings.
    /// The crop's own perimeter is the nearest thing it has to context: what
    /// the page looks like around it. The median, not the mean: a slot holding
    /// a caption that reaches its own edge puts that caption's text into the
    /// perimeter, and the mean drifts with it while the median stays on the
    /// surrounding page.
    /// </summary>
    public static byte Background(GrayCrop crop)
    {
        int w = crop.Width;
        int h = crop.Height;
        if (w <= 0 || h <= 0)
            return 255;

        // The border takes the top and bottom rows and the left and right columns, counting
        // corners twice: a 3x2 crop gives 10 values.
        var border = new List<byte>(2 * (w + h));
        for (int x = 0; x < w; x++)
        {
            border.Add(crop.Pixels[x]);
            border.Add(crop.Pixels[(h - 1) * w + x]);
        }
        for (int y = 0; y < h; y++)
        {
            border.Add(crop.Pixels[y * w]);
            border.Add(crop.Pixels[y * w + w - 1]);
        }
        border.Sort();
        // After sorting, Count/2 is the upper median when the count is even.
        return border[border.Count / 2];
    }
}
