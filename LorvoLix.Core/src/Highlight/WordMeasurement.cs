/*
 * Holds a word's index, box, optional frame and optional page shift.
 */
namespace LorvoLix.Core.Highlight;

using LorvoLix.Core.Design;
using LorvoLix.Core.Models;
using LorvoLix.Core.Settings;

public sealed record WordMeasurement(int Index, RectD Box, RectD? Frame)
{
    public PageShift? Shift { get; init; }
}
