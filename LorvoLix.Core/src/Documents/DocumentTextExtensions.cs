/*
 * Lets a caller ask a string for its non-blank form directly, as in title.NonBlank(), by the same
 * rule DocumentText.NonBlank applies.
 */
namespace LorvoLix.Core.Documents;

/// <summary>
/// The extension form of the shared document text rules.
/// </summary>
public static class DocumentTextExtensions
{
    /// <summary>The value trimmed, or null when it is blank (<see cref="DocumentText.NonBlank"/>).</summary>
    public static string? NonBlank(this string? value) => DocumentText.NonBlank(value);
}
