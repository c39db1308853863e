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
			TextAlignmentEnum horzAlign = style.GetTextAlign();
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
				writer.WriteAttributeString("StrokeDashArray", "0 3");
			}
			// default is solid
			else if (borderStyle == BorderStyleEnum.Dashed)
			{
				writer.WriteAttributeString("StrokeDashCap", "Square");
				writer.WriteAttributeString("StrokeDashArray", "3 4");
			}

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


	internal class Utils
	{
		#region Locales

		internal static Dictionary<string, string> dictLocales = new Dictionary<string, string>();

        internal static string GetCurrentLocaleId()
        {
            if(System.Globalization.CultureInfo.CurrentUICulture == null)
                return "1033";
            else return GetLocaleId(System.Globalization.CultureInfo.CurrentUICulture.ToString().Trim().ToLowerInvariant());
        }

		internal static string GetLocaleId(string language)
		{
			if(dictLocales.Count == 0)
			{
				dictLocales = new Dictionary<string, string>();
				dictLocales.Add("sq-al", "1052");
				dictLocales.Add("ar-dz", "5121");
				dictLocales.Add("ar-bh", "15361");
				dictLocales.Add("ar-eg", "3073");
				dictLocales.Add("ar-iq", "2049");
				dictLocales.Add("ar-jo", "11265");
				dictLocales.Add("ar-kw", "13313");
				dictLocales.Add("ar-lb", "12289");
				dictLocales.Add("ar-ly", "4097");
				dictLocales.Add("ar-ma", "6145");
				dictLocales.Add("ar-om", "8193");
				dictLocales.Add("ar-qa", "16385");
				dictLocales.Add("ar-sa", "1025");
				dictLocales.Add("ar-sy", "10241");
				dictLocales.Add("ar-tn", "7169");
				dictLocales.Add("ar-ye", "9217");
				dictLocales.Add("bg-bg", "1026");
				dictLocales.Add("nl-be", "2067");
				dictLocales.Add("nl-nl", "1043");
				dictLocales.Add("en-au", "3081");
				dictLocales.Add("en-ca", "4105");
				dictLocales.Add("en-in", "16393");
				dictLocales.Add("en-ie", "6153");
				dictLocales.Add("en-nz", "5129");
				dictLocales.Add("en-za", "7177");
				dictLocales.Add("en-gb", "2057");
				dictLocales.Add("en-us", "1033");
				dictLocales.Add("fr-be", "2060");
				dictLocales.Add("fr-ca", "3084");
				dictLocales.Add("fr-fr", "1036");
				dictLocales.Add("fr-lu", "5132");
				dictLocales.Add("fr-ch", "4108");
				dictLocales.Add("de-at", "3079");
				dictLocales.Add("de-de", "1031");
				dictLocales.Add("de-lu", "4103");
				dictLocales.Add("de-ch", "2055");
				dictLocales.Add("it-it", "1040");
				dictLocales.Add("it-ch", "2064");
				dictLocales.Add("pt-br", "1046");
				dictLocales.Add("pt-pt", "2070");
				dictLocales.Add("es-ar", "11274");
				dictLocales.Add("es-bo", "16394");				
				dictLocales.Add("es-cl", "13322");
				dictLocales.Add("es-co", "9226");
				dictLocales.Add("es-cr", "5130");
				dictLocales.Add("es-do", "7178");
				dictLocales.Add("es-ec", "12298");
				dictLocales.Add("es-sv", "17418");
				dictLocales.Add("es-gt", "4106");
				dictLocales.Add("es-hn", "18442");
				dictLocales.Add("es-mx", "2058");
				dictLocales.Add("es-ni", "19466");
				dictLocales.Add("es-pa", "6154");
				dictLocales.Add("es-py", "15370");
				dictLocales.Add("es-pe", "10250");
				dictLocales.Add("es-pr", "20490");
				dictLocales.Add("es-uy", "14346");
				dictLocales.Add("es-ve", "8202");					
			}

            // Return proper locale string from dict or if we're not able to figure it out, then default to en-US
            return (dictLocales.ContainsKey(language) ? dictLocales[language] : "1033");
		}

		#endregion Locales

		#region Colors

		internal static string GetColorHexCode(System.Drawing.Color c)
		{
			return String.Format("#{0}{1}{2}{3}",
				 c.A.ToString("X2"),
				 c.R.ToString("X2"),
				 c.G.ToString("X2"),
				 c.B.ToString("X2"));
		}
		#endregion Colors

		#region XML Encoding
		internal static string EncodeXML(string s)
		{
			if (String.IsNullOrEmpty(s))
				return s;
			string output = s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("'", "&apos;").Replace("\"", "&quot;");
			return output;
		}

		internal static string DecodeXML(string s)
		{
			if (String.IsNullOrEmpty(s))
				return s;
			string output = s.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&apos;", "'").Replace("&quot;", "\"").Replace("&amp;", "&");
			return output;
		}

		#endregion XML Encoding
	}
	#endregion SSRSXamlRenderer
}
