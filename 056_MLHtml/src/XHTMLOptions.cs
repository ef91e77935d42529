/*
 * Flags for XHTML output. XHTML_Default 7 is 1|2|4, and XHTMLOptionsAbsoluteURIs shares bit 2 with
 * XHTML_FullyQualifyUrls.
 */
using System;
using System.Runtime.InteropServices;


#pragma warning disable 1591

namespace MLHtml
{
	[Guid("8568BE74-A1E7-49FB-8FDA-007F425D651A")]
	public enum XHTMLOptions : int
	{
		XHTML_None = 0,
		XHTML_WrapTextInCData = 1,
		XHTML_FullyQualifyUrls = 2,
		XHTML_OutputDocEnvelope = 4,
		XHTML_Default = 7,
		XHTMLOptionsAbsoluteURIs = 2,
		XHTMLOptionsUseEntityNames = 8,
	}
}
