/*
 * One spoken run: text, optional voice, offset into the full text, and script.
 */
namespace LorvoLix.Core.Models;

public sealed record SpeechRun(string Text, VoiceId? Voice, int GlobalOffset, TextScript Script);
