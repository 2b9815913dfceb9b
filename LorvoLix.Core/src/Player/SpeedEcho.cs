namespace LorvoLix.Core.Player;

/// <summary>
/// How speed changes echo through the captions shown now vs. from the next cue on.
/// Flash affects cues already on screen; OwnRate speeds up or slows down only the
/// cues that haven't played yet. Context-free, so it can be tested in isolation.
/// </summary>
public readonly record struct SpeedEcho(bool Flash, float? OwnRate);
