/*
 * The text a tour step practises on, as a borderless text box on the page's paper: one to select
 * and read (read-only, with a caret so it can be selected from the keyboard), one that dictation
 * types into, and one whose words proofreading corrects. TypeAtCaret and ReplaceRange change the
 * text the way typing would, so the box's own undo and text events follow.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Design;

namespace LorvoLix.App.UI.Tour;

/// <summary>What a practice box is for.</summary>
public enum TourPracticeRole
{
    /// <summary>Text to select and hear.</summary>
    Read,
    /// <summary>The empty box dictation writes into.</summary>
    Dictation,
    /// <summary>The misspelt text proofreading corrects.</summary>
    Proofread,
}

/// <summary>A practice text on a tour page.</summary>
public sealed class TourPracticeBox : TextBox
{
    public TourPracticeBox(string text, TourPracticeRole role, double size, FontWeight weight)
    {
        Role = role;
        Text = text;
        FontSize = TourLayout.Scaled(size);
        FontWeight = weight;
        TextWrapping = TextWrapping.Wrap;
        AcceptsReturn = role == TourPracticeRole.Dictation;
        // Read boxes are for selecting; the other two take text, from dictation or a correction.
        IsReadOnly = role == TourPracticeRole.Read;
        IsReadOnlyCaretVisible = true;
        BorderThickness = new Thickness(0);
        Background = Brushes.Transparent;
        Padding = new Thickness(0);
        VerticalAlignment = VerticalAlignment.Top;
        var high = KrTheme.IsHighContrast;
        Foreground = high ? SystemColors.WindowTextBrush : KrColors.Brush(KrColor.Ink);
        CaretBrush = Foreground;
        SelectionBrush = high ? SystemColors.HighlightBrush : KrColors.Brush(KrColor.Accent);
        FocusVisualStyle = null;
    }

    public TourPracticeRole Role { get; }

    /// <summary>Puts <paramref name="text"/> where the caret is, over any selection, and moves the caret after it.</summary>
    public void TypeAtCaret(string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        // A word dictated after another one gets the space a typist would put between them.
        var start = SelectionStart;
        var spaced = start > 0 && !char.IsWhiteSpace(Text[start - 1]) && !char.IsWhiteSpace(text[0]) ? " " + text : text;
        SelectedText = spaced;
        Select(start + spaced.Length, 0);
    }

    /// <summary>Replaces <paramref name="length"/> characters from <paramref name="start"/> with <paramref name="text"/>, selecting the result.</summary>
    public void ReplaceRange(int start, int length, string text)
    {
        start = Math.Clamp(start, 0, Text.Length);
        length = Math.Clamp(length, 0, Text.Length - start);
        Select(start, length);
        SelectedText = text;
        Select(start, text.Length);
    }
}
