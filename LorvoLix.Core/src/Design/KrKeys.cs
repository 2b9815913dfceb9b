/*
 * Turns a shortcut, given as a string or a hotkey's display string, into an ordered list of key
 * names for drawing as separate keycaps. Splitting on '+' treats a trailing "++" or a lone "+" as
 * the plus key. Modifier aliases are folded into canonical names and ordered by Modifiers,
 * followed by the other keys in their written order. Spoken then maps that same list to the words
 * a screen reader announces.
 */
namespace LorvoLix.Core.Design;

/// <summary>
/// Keys as the interface names them: a separate keycap per key rather than one opaque pill
/// around the whole combination.
/// </summary>
public static class KrKeys
{
    /// <summary>The modifiers in the order Windows shows them.</summary>
    public static readonly IReadOnlyList<string> Modifiers = ["Ctrl", "Alt", "Shift", "Win"];

    public static IReadOnlyList<string> Of(Settings.Hotkey hotkey) => Of(hotkey.DisplayString);

    /// <summary>
    /// Splits a combination into keys, modifiers first so "Shift+Ctrl" and "Ctrl+Shift"
    /// draw as the same shortcut regardless of how the value was written.
    /// </summary>
    public static IReadOnlyList<string> Of(string combination)
    {
        // Null, empty or whitespace input yields an empty list rather than throwing.
        if (string.IsNullOrWhiteSpace(combination))
            return [];

        combination = combination.Trim();
        var parts = new List<string>();

        // "+" is the separator, but a shortcut may end with the plus key itself.
        var endsWithPlusKey = combination.EndsWith("++", StringComparison.Ordinal) || combination == "+";
        // "Ctrl++" leaves the body "Ctrl" and the plus key is appended afterwards. A lone "+"
        // leaves an empty body, so the result is just "+".
        var body = endsWithPlusKey
            ? (combination.Length <= 1 ? string.Empty : combination[..^2])
            : combination;

        // Empty segments, such as the one from a leading "+", are dropped rather than becoming
        // blank keycaps.
        foreach (var raw in body.Split('+'))
        {
            var trimmed = raw.Trim();
            if (trimmed.Length > 0)
                parts.Add(trimmed);
        }

        if (endsWithPlusKey)
            parts.Add("+");

        // A set collapses repeated modifiers, so "Ctrl+Control+S" shows Ctrl once. Non-modifier
        // keys keep duplicates and their original order.
        var modifiers = new HashSet<string>(StringComparer.Ordinal);
        var keys = new List<string>();
        foreach (var part in parts)
        {
            var modifier = ModifierName(part);
            if (modifier is not null)
                modifiers.Add(modifier);
            else
                keys.Add(KeyName(part));
        }

        // For "shift+ctrl+a", this gives Ctrl, Shift, then A (upper-cased by KeyName).
        var ordered = Modifiers.Where(modifiers.Contains).ToList();
        ordered.AddRange(keys);
        return ordered;
    }

    /// <summary>
    /// How a screen reader announces a shortcut: each key by its spoken name, separated by spaces.
    /// </summary>
    public static string Spoken(IReadOnlyList<string> keys) =>
        string.Join(" ", keys.Select(SpokenName));

    private static string SpokenName(string key) => key switch
    {
        "Ctrl" => "Control",
        "Win" => "Windows",
        "+" => "Plus",
        _ => key,
    };

    /// <summary>
    /// Matching is done on the lower-cased part, so "CTRL" and "Ctrl" both map to Ctrl.
    /// </summary>
    private static string? ModifierName(string part) => part.ToLowerInvariant() switch
    {
        "ctrl" or "control" or "ctl" or "⌃" => "Ctrl",
        "alt" or "option" or "⌥" => "Alt",
        "shift" or "⇧" => "Shift",
        "meta" or "windows" or "win" or "⊞" => "Win",
        _ => null,
    };

    /// <summary>Letters and digits are the keys' own names; longer names display verbatim.</summary>
    private static string KeyName(string part) => part.Length == 1 ? part.ToUpperInvariant() : part;
}
