/*
 * Wraps text runs in left-to-right marks so they keep their order inside right-to-left text;
 * IsolateValue also marks around every space.
 */
using System;

namespace LorvoLix.Core.Localization;

public static class InterfaceDirection
{
    private const char Lrm = '\u200E';

    public static bool IsRightToLeft => AppLanguages.IsRtl(Loc.Language);

    public static string Isolate(string run) => $"{Lrm}{run}{Lrm}";

    public static string IsolateValue(string run) => $"{Lrm}{run.Replace(" ", $"{Lrm} {Lrm}")}{Lrm}";
}
