/*
 * Integer width and height of a bitmap in physical pixels.
 */
namespace LorvoLix.Core.Models;

public readonly record struct PixelSize(int Width, int Height);
