/*
 * Holds static helpers for report output: a table from lower-case culture names such as "en-us" to
 * numeric locale id strings, with "1033" (the table's en-us entry) for any name not listed; a
 * formatter that turns a color into an eight-digit hex string, alpha first; and a pair of
 * functions that escape and unescape the five XML special characters. The only state is the locale
 * table, which GetLocaleId fills on first use.
 */
using System;
using System.Collections.Generic;

namespace GalleVel.XamlRendering
{
	internal class Utils
	{
		#region Locales

		/// <summary>
		/// Starts empty; GetLocaleId fills it on its first call, and its Count check is what keeps
		/// the entries from being added twice.
		/// </summary>
		internal static Dictionary<string, string> dictLocales = new Dictionary<string, string>();

        internal static string GetCurrentLocaleId()
        {
            // The culture name is trimmed and lower-cased to match the table keys: "en-GB" becomes
            // "en-gb" and maps to "2057". A neutral culture such as "fr" has no entry and falls
            // back to "1033".
            if(System.Globalization.CultureInfo.CurrentUICulture == null)
                return "1033";
            else return GetLocaleId(System.Globalization.CultureInfo.CurrentUICulture.ToString().Trim().ToLowerInvariant());
        }

		internal static string GetLocaleId(string language)
		{
			// An empty table is read as not yet filled. Every key below is distinct, so Add does
			// not throw during the fill.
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

		/// <summary>
		/// Each channel becomes two upper-case hex digits, giving #AARRGGBB: opaque red (A 255, R
		/// 255, G 0, B 0) becomes "#FFFF0000".
		/// </summary>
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
		/// <summary>
		/// &amp; is replaced first so the ampersands added by the later replacements are not
		/// escaped again: "a&lt;b" becomes "a&amp;lt;b", not "a&amp;amp;lt;b". Null or empty input
		/// comes back unchanged.
		/// </summary>
		internal static string EncodeXML(string s)
		{
			if (String.IsNullOrEmpty(s))
				return s;
			return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("'", "&apos;").Replace("\"", "&quot;");
		}

		/// <summary>
		/// &amp;amp; is decoded last, so "&amp;amp;lt;" yields "&amp;lt;" rather than "&lt;", which
		/// makes this the inverse of EncodeXML.
		/// </summary>
		internal static string DecodeXML(string s)
		{
			if (String.IsNullOrEmpty(s))
				return s;
			return s.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&apos;", "'").Replace("&quot;", "\"").Replace("&amp;", "&");
		}

		#endregion XML Encoding
	}
}
