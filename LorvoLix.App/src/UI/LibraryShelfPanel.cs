/*
 * Lays child covers out in a grid whose column count and width come from LibraryShelfGrid.Layout
 * for the available width. MeasureOverride fixes Columns and ColumnWidth and totals the row
 * heights. ArrangeOverride reuses those two values, so it relies on a measure pass having run
 * first, as WPF's layout order ensures.
 */
using System.Windows;
using System.Windows.Controls;
using LorvoLix.Core.Library;

namespace LorvoLix.App.UI;

/// <summary>The grid owns its geometry; XAML owns pixels. The same
/// arithmetic <c>LibraryShelfGrid</c> proves, measured per track: uniform
/// columns, uniform gutters, a ragged last row, no letterboxing. Cards
/// measure at the column width, so covers scale (never distort) and every
/// caption wraps or truncates exactly as it does when they stand alone.</summary>
public sealed class LibraryShelfPanel : Panel
{
	public double ColumnGap { get; set; } = 24;

	public double RowGap { get; set; } = 32;

	public double ColumnWidth { get; private set; } = 150;

	public int Columns { get; private set; } = 1;

	protected override Size MeasureOverride(Size availableSize)
	{
		(Columns, ColumnWidth) = LibraryShelfGrid.Layout(availableSize.Width, ColumnGap);
		var total = 0.0;
		var height = 0.0;
		var index = 0;
		foreach (UIElement child in InternalChildren)
		{
			// Height unbounded: scrolled content measures the viewport's width
			// but asks for its own height, and each row is as tall as its
			// tallest caption wraps to at the column width.
			child.Measure(new Size(ColumnWidth, double.PositiveInfinity));
			height = Math.Max(height, child.DesiredSize.Height);
			// Each full row adds its tallest child plus RowGap; with 2 columns and 5 children,
			// rows close after children 2 and 4 and the fifth stays pending.
			if (++index % Columns == 0)
			{
				total += height + RowGap;
				height = 0;
			}
		}

		// A pending ragged row adds its height with no gap after it; when the last row was full,
		// its trailing RowGap is taken back off.
		if (index % Columns != 0)
			total += height;
		else if (index > 0)
			total -= RowGap;
		// Only as wide as the columns in use: three children at width 150 with gap 24 need 3 × 174
		// − 24 = 498.
		var width = index == 0 ? 0 : Math.Min(index, Columns) * (ColumnWidth + ColumnGap) - ColumnGap;
		return new Size(double.IsInfinity(availableSize.Width) ? width : Math.Max(width, 0), Math.Max(total, 0));
	}

	protected override Size ArrangeOverride(Size finalSize)
	{
		var children = InternalChildren.Cast<UIElement>().ToList();
		var top = 0.0;
		for (var row = 0; row < children.Count; row += Columns)
		{
			var line = children.Skip(row).Take(Columns).ToList();
			// The whole row takes its tallest child's height, so shorter cards in it get the extra
			// space.
			var height = line.Max(static child => child.DesiredSize.Height);
			for (var column = 0; column < line.Count; column++)
			{
				line[column].Arrange(new Rect(
					column * (ColumnWidth + ColumnGap), top, ColumnWidth, height));
			}

			top += height + RowGap;
		}

		return finalSize;
	}
}
