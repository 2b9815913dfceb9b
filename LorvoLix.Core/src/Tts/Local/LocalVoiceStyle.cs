namespace LorvoLix.Core.Tts.Local;

/// <summary>One conditioning style a backend advertised, with whether it is a male voice.</summary>
public sealed record LocalVoiceStyle(string Id, bool IsMale);
