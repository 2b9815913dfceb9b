namespace LorvoLix.Core.Setup;

/// <summary>
/// What setup persists across runs.
/// </summary>
/// <remarks>
/// <para><b>Completion is a version string, never a timestamp</b> (see
/// <c>SetupMarkerCodec</c>). Comparing versions answers "has this machine finished the
/// setup this build asks for", which is the question every caller actually has; a
/// timestamp would answer "when", and nothing asks when.</para>
/// <para><b>Nothing here records which sign-in method was used.</b> That is a fact about a
/// session, not about this machine — it lives in <c>AccountSession</c>, and every reader of
/// SetupState asks the session.</para>
/// <para>Everything else the machine needs (signed in or not, subscribed or not) is present in
/// the session already, and is read from there.</para>
/// </remarks>
public sealed record SetupState(
    string? CompletedVersion = null,
    SetupStep? ResumeStep = null,
    bool HasStarted = false,
    bool Narrates = true)
{
    /// <summary>Whether this machine has ever finished setup, of any version.</summary>
    public bool HasCompleted => CompletedVersion is not null;
}
