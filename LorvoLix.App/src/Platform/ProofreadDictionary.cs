/*
 * The Hebrew word list proofreading checks a replacement against: Windows' own spell checker for
 * he-IL, reached through the Spell Checking API's COM factory. TryCreate answers null where
 * Windows has no Hebrew spell checker (the language is not installed) or no spell checking at
 * all, and proofreading then runs without the check. IsKnown asks the checker once per word and
 * keeps the answer, so every piece of one run shares the same view of a word.
 */
using System.Runtime.InteropServices;

namespace LorvoLix.App.Platform;

/// <summary>Whether a Hebrew word is a word, as Windows' spell checker knows it.</summary>
internal sealed class ProofreadDictionary
{
    private const string Language = "he-IL";
    private static readonly Guid SpellCheckerFactoryClass = new("7AB36653-1796-484B-BDFA-E74F1DB7C1DC");

    private readonly ISpellChecker _checker;
    private readonly Dictionary<string, bool> _known = new(StringComparer.Ordinal);

    private ProofreadDictionary(ISpellChecker checker)
    {
        _checker = checker;
        IsKnown = Check;
    }

    /// <summary>
    /// True when the checker finds nothing wrong with a word; the predicate proofreading hands to
    /// its review. A word the checker cannot be asked about counts as known, so it is never flagged
    /// for want of an answer.
    /// </summary>
    public Func<string, bool> IsKnown { get; }

    /// <summary>The Hebrew spell checker, or null when this Windows has none.</summary>
    public static ProofreadDictionary? TryCreate()
    {
        try
        {
            if (Type.GetTypeFromCLSID(SpellCheckerFactoryClass, throwOnError: false) is not { } type
                || Activator.CreateInstance(type) is not ISpellCheckerFactory factory)
                return null;
            if (!factory.IsSupported(Language))
            {
                Diagnostics.Log("[proofread] Windows has no Hebrew spell checker; replacements are not checked against one");
                return null;
            }
            return new ProofreadDictionary(factory.CreateSpellChecker(Language));
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException or PlatformNotSupportedException)
        {
            Diagnostics.Log($"[proofread] the spell checker could not be opened: {ex.Message}");
            return null;
        }
    }

    /// <summary>Asks the checker about <paramref name="word"/> once, and keeps the answer.</summary>
    private bool Check(string word)
    {
        if (string.IsNullOrWhiteSpace(word)) return true;
        if (_known.TryGetValue(word, out var known)) return known;
        try
        {
            var errors = _checker.Check(word);
            try
            {
                known = errors.Next(out var error) != 0 || error == IntPtr.Zero;
                if (error != IntPtr.Zero) Marshal.Release(error);
            }
            finally
            {
                Marshal.ReleaseComObject(errors);
            }
        }
        catch (COMException)
        {
            known = true;
        }
        _known[word] = known;
        return known;
    }

    // The Spell Checking API (spellcheck.h); only the methods up to those called are declared, in
    // their vtable order.

    [ComImport, Guid("8E018A9D-2415-4677-BF08-794EA61F94BB"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ISpellCheckerFactory
    {
        [return: MarshalAs(UnmanagedType.IUnknown)]
        object GetSupportedLanguages();

        [return: MarshalAs(UnmanagedType.Bool)]
        bool IsSupported([MarshalAs(UnmanagedType.LPWStr)] string languageTag);

        ISpellChecker CreateSpellChecker([MarshalAs(UnmanagedType.LPWStr)] string languageTag);
    }

    [ComImport, Guid("B6FD0B71-E2BC-4653-8D05-F197E412770B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ISpellChecker
    {
        [return: MarshalAs(UnmanagedType.LPWStr)]
        string GetLanguageTag();

        IEnumSpellingError Check([MarshalAs(UnmanagedType.LPWStr)] string text);
    }

    [ComImport, Guid("803E3BD4-2828-4410-8290-418D1D73C762"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IEnumSpellingError
    {
        /// <summary>S_OK with the next error, S_FALSE (1) with none left.</summary>
        [PreserveSig]
        int Next(out IntPtr error);
    }
}
