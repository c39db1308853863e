/*
 * Holds where one rendered element sits: its grid row, column and spans, its canvas top, left and
 * z-index, size corrections, a padding flag, and a size. It writes these as XAML attached
 * attributes. Every constructor chains to the eight-argument one. The writer methods leave out any
 * value that is negative or that only holds a default span of one.
 */
using Microsoft.ReportingServices.OnDemandReportRendering;

namespace GalleVel.XamlRendering.Adapters
{
	internal class CellInfo
	{
		internal int HeightCorrection = 0;
		internal int WidthCorrection = 0;
		
		/// <summary>
		/// Makes a one-by-one cell at (row, column) with top, left and z-index 0 and no padding.
		/// </summary>
		internal CellInfo(int row, int column)
			: this(row, column, 1, 1, 0, 0, 0, false)
		{
        }

		internal CellInfo(int row, int column, int rowSpan, int columnSpan)
			: this(row, column, rowSpan, columnSpan, 0, 0, 0, false)
		{
        }
        
        /// <summary>
        /// Height and Width always start at zero millimetres here, and callers must set them
        /// afterwards.
        /// </summary>
        internal CellInfo(int row, int column, int rowSpan, int columnSpan, int top, int left, int zIndex, bool usePadding)
		{
			UsePadding = usePadding;
			Column = column;
			Row = row;
			RowSpan = rowSpan;
			ColumnSpan = columnSpan;
            Height = ReportSize.FromMillimeters(0);
            Width = ReportSize.FromMillimeters(0);
			Left = left;
			Top = top;
			ZIndex = zIndex;
		}

        internal void WriteCanvasAttributes(XamlWriter writer)
        {
			// Zero is still written, so a cell built with the two-argument constructor emits
			// Canvas.Top="0" and Canvas.Left="0", while its z-index of 0 is left out.
			if (Top >= 0)
			{
				writer.WriteAttributeString("Canvas.Top", Top.ToString());
			}
			if (Left >= 0)
			{
				writer.WriteAttributeString("Canvas.Left", Left.ToString());
			}
			if (ZIndex > 0)
			{
				writer.WriteAttributeString("Canvas.ZIndex", ZIndex.ToString());
			}
        }

        internal void WriteGridAttributes(XamlWriter writer, int zIndex)
        {
			WriteGridAttributes(writer, false, zIndex);
        }

		/// <summary>
		/// With bIsVertical set, the span values trade places: RowSpan 3 is written as
		/// Grid.ColumnSpan="3". Row and Column are not swapped, and the z-index comes from the
		/// zIndex argument, not from the ZIndex property.
		/// </summary>
		internal void WriteGridAttributes(XamlWriter writer, bool bIsVertical, int zIndex)
		{
			if (Row >= 0)
			{
				writer.WriteAttributeString("Grid.Row", Row.ToString());
			}
			if (Column >= 0)
			{
				writer.WriteAttributeString("Grid.Column", Column.ToString());
			}
			if (RowSpan > 1)
			{
				writer.WriteAttributeString(bIsVertical ? "Grid.ColumnSpan" : "Grid.RowSpan", RowSpan.ToString());
			}
			if (ColumnSpan > 1)
			{
				writer.WriteAttributeString(bIsVertical ? "Grid.RowSpan" : "Grid.ColumnSpan", ColumnSpan.ToString());
			}
			if (zIndex > 0)
			{
				writer.WriteAttributeString("Canvas.ZIndex", zIndex.ToString());
			}
		}
		/// <summary>
		/// Row and Column are fixed once the cell is built, while the spans and other values can
		/// still change.
		/// </summary>
		internal int Column { get; private set; }
		internal int ColumnSpan { get; set; }
		internal ReportSize Height { get; set; }
		internal ReportSize Width { get; set; }
		internal int Row { get; private set; }
		internal int RowSpan { get; set; }
		internal int Top { get; set; }
		internal int Left { get; set; }
		internal int ZIndex { get; set; }
		internal bool UsePadding { get; set; }
	}
}
