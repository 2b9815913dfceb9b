/*
 * Routes exceptions thrown inside Windows Forms event handlers (the tray icon and its menu) to one
 * handler instead of letting Windows Forms end the process with its own error dialog. It must run
 * before the first Windows Forms window is made, which is when the mode can still be set.
 */
namespace LorvoLix.App.Platform;

/// <summary>Where Windows Forms UI-thread exceptions go.</summary>
internal static class WinFormsErrors
{
    public static void RouteTo(Action<Exception> handler)
    {
        try
        {
            System.Windows.Forms.Application.SetUnhandledExceptionMode(
                System.Windows.Forms.UnhandledExceptionMode.CatchException);
        }
        catch (InvalidOperationException error)
        {
            // A window already exists: the mode stays as it was, the handler still applies.
            Diagnostics.Log("[tray] the Windows Forms error mode could not be set: " + error.Message);
        }
        System.Windows.Forms.Application.ThreadException += (_, e) => handler(e.Exception);
    }
}
