/*
 * Dyslexia typography: a mixed Hebrew and English line is split into runs that cover it exactly,
 * punctuation and digits read with the letters they sit by, and bionic reading bolds the first
 * part of each word and never a space.
 */
using LorvoLix.Core.Models;
using LorvoLix.Core.Typography;

namespace LorvoLix.Core.Tests.Typography;

public sealed class DyslexiaTypographyTests
{
    [Fact]
    public void ALineSplitsIntoRunsOfItsScriptsWithEachWordsStartBold()
    {
        const string line = "שלום (דוד) reads 12";

        var runs = DyslexiaTypography.StyledRuns(line, bionic: true);

        Assert.True(DyslexiaTypography.TilesExactly(line, runs));
        Assert.Equal(
        [
            ("של", TextScript.Hebrew, true), ("ום ", TextScript.Hebrew, false),
            ("(ד", TextScript.Hebrew, true), ("וד) ", TextScript.Hebrew, false),
            ("re", TextScript.Latin, true), ("ads ", TextScript.Latin, false),
            ("1", TextScript.Latin, true), ("2", TextScript.Latin, false),
        ], runs.Select(r => (line.Substring(r.Range.Location, r.Range.Length), r.Script, r.Bold)));
    }
}
