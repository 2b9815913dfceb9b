/*
 * Names the setup window's four stages, from intro to finish.
 */
namespace LorvoLix.Core.Setup;

/// <summary>
/// The stages the setup window has.
/// </summary>
public enum SetupStage
{
    Intro,
    Voices,
    Reading,
    Finish,
}
