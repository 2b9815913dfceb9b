/*
 * A point as two double coordinates, compared by value.
 */
namespace LorvoLix.Core.Models;

public readonly record struct PointD(double X, double Y);
