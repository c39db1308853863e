/*
 * Declares the enumerations the XAML writer shares for border styles and sides, text and vertical
 * alignment, and size units. It also declares an interface for writing style values keyed by a
 * byte identifier, and two ElementStyleAdapter subclasses. The grid adapter writes a text block's
 * VerticalAlignment, using Center where the style sets none. The line adapter writes a line's
 * colours, dash pattern and thickness, and writes nothing when the line style comes out as None.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text;

using Microsoft.ReportingServices.OnDemandReportRendering;
using GalleVel.XamlRendering.Adapters;
using System.Globalization;

namespace GalleVel.XamlRendering
{
	#region enums

	internal enum BorderStyleEnum : int
	{
		None = 0,
		Solid = 1,
		Dotted = 2,
		Dashed = 3,
	}

	internal enum BorderSideEnum : int
	{
		Default = 0,
		Left = 1,
		Top = 2,
		Right = 3,
		Bottom = 4,
	}

	/// <summary>
	/// None stands for an unset alignment. TextBlockStyleAdapter writes the other names as they
	/// are, so they must stay valid XAML TextAlignment values.
	/// </summary>
	internal enum TextAlignmentEnum : int
	{
		Center = 0,
		Left = 1,
		Right = 2,
		None = 3,
	}

	internal enum VerticalAlignmentEnum : int
	{
		Top = 0,
		Center = 1,
		Bottom = 2,
		None = 3,
	}


	#endregion enums


	#region SSRSXamlRenderer

	#region Style Adapters

	#region StyleWriter

	internal interface StyleWriter
	{
		void Write(byte rplId, byte value);

		void Write(byte rplId, int value);

		void Write(byte rplId, string value);

		void WriteAll(Dictionary<byte, Object> styleList);
	}

	#endregion StyleWriter


	internal class TextBlockGridStyleAdapter : ElementStyleAdapter
	{
		internal override void ApplyStyle(XamlWriter writer, Style style)
		{
			string vertAlignString = style.GetVerticalAlign();
			if (vertAlignString != "")
			{
				writer.WriteAttributeString("VerticalAlignment", vertAlignString);
			}
			else
			{
				writer.WriteAttributeString("VerticalAlignment", "Center");
			}
		}
	}

	internal class LineStyleAdapter : ElementStyleAdapter
	{
		internal override void ApplyStyle(XamlWriter writer, Style style)
		{
			// GetLineStyle turns an unset or Default style into Solid, so only an explicit None
			// leaves the line without stroke attributes.
			BorderStyleEnum lineStyle = style.GetLineStyle();

			if (lineStyle != BorderStyleEnum.None)
			{
				WriteLineStyle(writer, style, lineStyle);
			}
		}

		private void WriteLineStyle(XamlWriter writer, Style style, BorderStyleEnum borderStyle)
		{
			writer.WriteAttributeString("Fill", style.GetBorderColor());
			writer.WriteAttributeString("Stroke", style.GetBorderColor());
			if (borderStyle == BorderStyleEnum.Dotted)
			{
				writer.WriteAttributeString("StrokeDashCap", "Round");
				// Zero-length dashes with round caps draw dots, and dash array values are
				// multiples of the stroke thickness.
				writer.WriteAttributeString("StrokeDashArray", "0 3");
			}
			// default is solid
			else if (borderStyle == BorderStyleEnum.Dashed)
			{
				writer.WriteAttributeString("StrokeDashCap", "Square");
				writer.WriteAttributeString("StrokeDashArray", "3 4");
			}

			// The width defaults to 1pt when unset, and invariant culture keeps a dot as the
			// decimal separator in the written thickness.
			writer.WriteAttributeString("StrokeThickness", XamlWriter.ToPixels(style.GetBorderWidth()).ToString(CultureInfo.InvariantCulture));
		}
	}

	#endregion Style Adapters

	public enum SizeTypes : int
	{
		Invalid = 0,
		Inch = 1,
		Cm = 2,
		Mm = 3,
		Point = 4,
		Pica = 5,
	};

	#endregion SSRSXamlRenderer
}
