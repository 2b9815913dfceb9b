namespace LorvoLix.Core.Setup;

/// <summary>The one decision the app makes about setup at every launch: should it open from the
/// start, or wait to be asked for? Data and a single seam — both launch sites
/// (WindowsAppHost, LorvoLix.App) read it here, so new logic lands once.</summary>
public static class SetupLaunch
{
    /// <param name="Present">Bring the window up now.</param>
    /// <param name="CanCancel">Then the reader can dismiss it — the right answer when the
    /// modal stopped being the only way in, so an explicit reopening is
    /// dismissable.</param>
    public readonly record struct Decision(bool Present, bool CanCancel);

    /// <param name="shouldRunAtLaunch">First run, unfinished work, or a replayed setup — the
    /// reader is about to learn how LorvoLix works, so present modally, without a way to
    /// dismiss it.</param>
    /// <param name="requested">The reader went to LorvoLix to start setup again. Dismissable:
    /// the binding is already live underneath, so backing out or closing it leaves the
    /// shortcuts working.</param>
    public static Decision Decide(bool shouldRunAtLaunch, bool requested)
        => shouldRunAtLaunch ? new Decision(true, false)
         : requested ? new Decision(true, true)
         : new Decision(false, false);
}
