/*
 * Names one generated-cover style by its three colour roles: the plate, the title's ink and the
 * accent bar and mark.
 */
using LorvoLix.Core.Design;

namespace LorvoLix.Core.Library;

/// <summary>A cover style as palette roles, resolved to colours by <see cref="CoverPlate.Colours"/>.</summary>
public readonly record struct CoverPlateStyle(KrColor Background, KrColor Text, KrColor Accent);
