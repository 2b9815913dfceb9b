namespace LorvoLix.Core.Tts;

/// <summary>Where the <i>100%</i> figure of an engine's speed came from.</summary>
public enum SpeedFigureSource
{
    /// <summary>Derived from the audio being proven.</summary>
    Exact,
    /// <summary>Measured once, on the original audio, and pinned.</summary>
    Measured,
    /// <summary>Taken from the rate's defining arithmetic and pinned.</summary>
    Documented,
    /// <summary>The documented figure, standing in while the measurement is provisional.</summary>
    ProvisionalApproximation = Documented,
}
