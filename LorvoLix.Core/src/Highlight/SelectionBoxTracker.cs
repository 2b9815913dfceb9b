/*
 * Keeps the latest page shift and measured reading frame for one read, so that boxes walked at one
 * scroll position can be redrawn where the text lies now. Measured folds each word measurement
 * into that state: it records the frame, remembers words that got no box, adopts newer shifts, and
 * reports whether anything changed. Place then moves each walked box by the shift gained since its
 * walk. It blanks boxes that are unplaced or whose centre falls outside the frame.
 */
namespace LorvoLix.Core.Highlight;

using System;
using System.Collections.Generic;
using LorvoLix.Core.Models;

/// <summary>
/// The current placement of a walked selection, kept across pumps of one read.
/// </summary>
public sealed class SelectionBoxTracker
{
    /// <summary>A measurement moves only past this many points, to stay clear of rounding.</summary>
    public const double Tolerance = 1;

    /// <summary>The correction that places a walked box on screen.</summary>
    public PageShift Shift { get; private set; }

    /// <summary>The correction that places a walked box on screen.</summary>
    public double ShiftX => Shift.X;

    /// <summary>The correction that places a walked box on screen.</summary>
    public double ShiftY => Shift.Y;

    /// <summary>The measured reading text, once measured, still in its walked position.</summary>
    public RectD? Frame { get; private set; }

    /// <summary>
    /// How far the highlight moved on screen since the window was drawn, or none
    /// if it did not move.
    /// </summary>
    /// <remarks>
    /// A scroll moves every box by the same amount. A click moves the window by a
    /// few points: a control gaining the cursor frame is enough. Leaving the
    /// shift alone then would target every queued box at somewhere the text is
    /// not. Below <see cref="Tolerance"/> the movement is rounding, not motion.
    /// </remarks>
    public static (double X, double Y)? Movement(RectD drawn, RectD now)
    {
        if (drawn.IsEmpty || now.IsEmpty)
            return null;

        var x = now.X - drawn.X;
        var y = now.Y - drawn.Y;
        // Example: drawn at (200, 300) and now at (200.5, 340) gives (0.5, 40), since 40 exceeds
        // the one-point tolerance; now at (200.5, 300.8) gives null.
        return Math.Abs(x) > Tolerance || Math.Abs(y) > Tolerance ? (x, y) : null;
    }

    /// <summary>
    /// Walked indices whose latest measurement had no box; Place blanks them until a later
    /// measurement of the same index supplies one.
    /// </summary>
    private readonly HashSet<int> _unplaced = [];

    /// <summary>One measurement's answer. Returns whether it changed the placement.</summary>
    public bool Measured(int index, RectD walked, WordMeasurement now)
    {
        var changed = false;
        // A measurement with an empty frame leaves the last known frame in place.
        if (now.Frame is { IsEmpty: false } frame && frame != Frame)
        {
            Frame = frame;
            changed = true;
        }

        if (walked.IsEmpty)
        {
            return changed;
        }

        if (now.Box.IsEmpty)
        {
            // True only when the index is newly marked, so a repeated empty answer reports no
            // change unless the frame changed.
            return _unplaced.Add(index) || changed;
        }

        changed |= _unplaced.Remove(index);
        return Adopt(now.Shift) || changed;
    }

    /// <summary>
    /// Adopts the walk's shift if it is newer, then places every walked word on
    /// screen, clearing the box of a word that is unplaced or outside the frame.
    /// </summary>
    public IReadOnlyList<WalkedWord> Place(SelectionWalkResult walk)
    {
        Adopt(walk.Shift);

        // A frame measured during the read wins over the one the walk recorded.
        var frame = Frame is { } measured ? measured : walk.Frame;
        var placed = new WalkedWord[walk.Words.Count];
        for (var i = 0; i < placed.Length; i++)
        {
            var box = Shifted(walk.Words[i].Bounds, walk.ShiftAtWalk(i));
            var keep = !box.IsEmpty && !_unplaced.Contains(i) && (frame is not { IsEmpty: false } f || Inside(box, f));
            placed[i] = walk.Words[i] with { Bounds = keep ? box : RectD.Zero };
        }
        return placed;
    }

    /// <summary>A box measured at <paramref name="atWalk"/> screen, where it now lies on <see cref="Shift"/>.</summary>
    private RectD Shifted(RectD box, PointD atWalk)
    {
        if (box.IsEmpty)
        {
            return box;
        }

        // Example: a box walked at X 100 while the shift was 10, with the shift now 25, lands at
        // 115.
        return box with { X = box.X + Shift.X - atWalk.X, Y = box.Y + Shift.Y - atWalk.Y };
    }

    /// <summary>A later measurement replaces an earlier one. True when that moves the boxes.</summary>
    private bool Adopt(PageShift? shift)
    {
        // Equal stamps are rejected, so a repeated measurement never replaces the current shift; a
        // newer stamp with the same offsets is adopted but reports no movement.
        if (shift is not { } measured || measured.Stamp <= Shift.Stamp)
        {
            return false;
        }

        var moved = measured.X != Shift.X || measured.Y != Shift.Y;
        Shift = measured;
        return moved;
    }

    /// <summary>A box belongs to a reading text by where it sits, not by the frame's own edges.</summary>
    private static bool Inside(RectD box, RectD frame) =>
        box.MidX >= frame.X && box.MidX < frame.Right && box.MidY >= frame.Y && box.MidY < frame.Bottom;
}
