/*
 * Holds the text front end and the acoustic model together, so one Dispose call releases both.
 */
namespace LorvoLix.Core.Tts.Local;

/// <summary>
/// The two models a rendering pass needs — the text-to-phonemes stage and the acoustic model —
/// bundled so they are held and disposed together.
/// </summary>
public sealed record LocalVoiceComponents(ILocalTextFrontEnd FrontEnd, ILocalAcousticModel Model) : IDisposable
{
    public void Dispose()
    {
        // The model is always disposed, but the front end is disposed only when its runtime type
        // implements IDisposable.
        Model.Dispose();
        (FrontEnd as IDisposable)?.Dispose();
    }
}
