/*
 * Supplies RTF fragments (a header with font and colour tables, colour switches, bold, highlight
 * and paragraph markers) and helpers that turn plain text into RTF body text. EscapeRtf and
 * EscapeText strip carriage returns and pass the text to FormatRtfText, which splits on the \par
 * marker, rebuilds each segment and trims one leading and one trailing break.
 */
using System;
using System.Text;

namespace Brabefen.Website.Browser.XHtml
{
	public struct XmlRichText
	{
		public static readonly string Header = "{\\rtf1\\ansi\\ansicpg1252\\deff0\\deflang1033{\\fonttbl{\\f0\\fnil\\fcharset0 Microsoft Sans Serif;}}" + 
			"{\\colortbl ;\\red0\\green0\\blue255;\\red128\\green0\\blue0;\\red0\\green128\\blue0;\\red128\\green128\\blue128;\\red40\\green40\\blue40;" +
			"\\red255\\green174\\blue0;\\red0\\green0\\blue0;\\red30\\green30\\blue30;}" + 
			"\\n\\viewkind4\\uc1\\pard\\cf1\\f0\\fs17\\n";
		public static readonly string Newline = "\\par ";
		/// <summary>
		/// Colour switches index the header's colour table, whose first entry is the empty default,
		/// so \cf1 is the first listed colour (0,0,255).
		/// </summary>
		public static readonly string Blue = "\\cf1 ";
		public static readonly string Brown = "\\cf2 ";
		public static readonly string Green = "\\cf3 ";
		public static readonly string Grey = "\\cf4 ";
		public static readonly string DarkBlue = "\\cf5 ";
		public static readonly string Orange = "\\cf6 ";
		public static readonly string Black = "\\cf7 ";
		public static readonly string DarkGrey = "\\cf8 ";
		public static readonly string StartBold = "{\\b ";
		public static readonly string EndBold = "}";
		/// <summary>
		/// Opens two groups, so it must be paired with EndHighlight, which closes both.
		/// </summary>
		public static readonly string StartHighlight = "{\\pard {\\highlight6 ";
		public static readonly string EndHighlight = "}}";
		public static readonly string Space = " ";
		public static readonly string Footer = "}";
		public static readonly string EndPara = "\\par }";

		public static string StartPara(int iIndent)
		{
			// Each indent level adds 100 to \li; iIndent 3 gives "{\pard \li300 ", and EndPara
			// closes the group.
			return "{\\pard \\li" + (100 * iIndent) + " ";
		}

		public static string EscapeRtf(string strValue)
		{	
			string strReturn = strValue.Replace("\r", String.Empty);
			// Turning \n into \par here lets line breaks survive as RTF paragraphs.
			strReturn = strReturn.Replace("\n", XmlRichText.Newline);

			//the regular text
			return FormatRtfText(strReturn, true);
		}

		public static string EscapeText(string strValue)
		{
			string strReturn = strValue.Replace("\r", String.Empty);

			//the regular text
			return FormatRtfText(strReturn, false);
		}

		public static string FormatRtfText(string strValue, bool bWithUnicode)
		{
			//take out unnecessary \par
			string[] lines = strValue.Split(new String[] {XmlRichText.Newline}, StringSplitOptions.None);

			System.Text.StringBuilder sbNewValue = new System.Text.StringBuilder(strValue.Length);

            foreach(string l in lines)
			{
				char[] charLine = l.ToCharArray();
				for (int i = 0; i < charLine.Length; i++)
				{
					char cChar = charLine[i];

					if (bWithUnicode && !Char.IsDigit(cChar))
						sbNewValue.Append("\\u" + (int)cChar + "?");
					else 
						sbNewValue.Append(cChar);
				}
				// A \par follows every segment, including the last, so the trimming below removes
				// the extra one.
				sbNewValue.Append(XmlRichText.Newline);
			}

			string strReturn = sbNewValue.ToString();
			// Empty input splits into one empty segment and yields a lone \par, which is returned
			// as an empty string.
			if (strReturn != XmlRichText.Newline)
			{
				// remove from the start
				if (strReturn.StartsWith(XmlRichText.Newline))
					strReturn = strReturn.Substring(XmlRichText.Newline.Length);
				// With bWithUnicode false, raw \n characters stay in the text, so one is trimmed
				// from each end as well.
				if (strReturn.StartsWith("\n"))
					strReturn = strReturn.Substring("\n".Length);

				// remove from the end
				if (strReturn.EndsWith(XmlRichText.Newline))
					strReturn = strReturn.Remove(strReturn.LastIndexOf(XmlRichText.Newline));
				if (strReturn.EndsWith("\n"))
					strReturn = strReturn.Remove(strReturn.LastIndexOf("\n"));
			}
			else
				strReturn = String.Empty;
			return strReturn;
		}
	}
}
