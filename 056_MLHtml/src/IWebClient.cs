/*
 * Declares the downloader's COM surface: the HTTP verb and option flag enums, and the IWebClient
 * interface for loading a URL or an HTML string, saving what was fetched, and reading status,
 * content details and the parsed page. WebClient is the interface C# can instantiate as
 * WebClientClass, and it also exposes the load events.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;


#pragma warning disable 1591

namespace MLHtml
{
	[Guid("B861DAD5-4377-413F-A6DA-47A9D9B7A170")]
	public enum HTTPBindVerb : int
	{
		HTTP_NONE = 0,
		HTTP_GET = 16,
		HTTP_POST = 32,
		HTTP_PUT = 64,
		HTTP_CUSTOM = 128,
	}
	
	[Guid("F88D13F3-B472-45A0-B53F-79956CDA4BA7")]
	public enum WebClientOptions : int
	{
		/// <summary>
		/// Most members are distinct bits, but a few share values: DownloadImages equals
		/// WebClient_DLIMAGES (16) and WebClientSilentMode equals WebClient_SILENT (1073741824).
		/// Enum.ToString on such a value may print either name.
		/// </summary>
		WebClient_DLIMAGES = 16,
		WebClient_VIDEOS = 32,
		WebClient_BGSOUNDS = 64,
		WebClient_NO_SCRIPTS = 128,
		WebClient_NO_JAVA = 256,
		WebClient_NO_RUNACTIVEXCTLS = 512,
		WebClient_NO_DLACTIVEXCTLS = 1024,
		WebClient_DOWNLOADONLY = 2048,
		WebClient_NO_FRAMEDOWNLOAD = 4096,
		WebClient_RESYNCHRONIZE = 8192,
		WebClient_PRAGMA_NO_CACHE = 16384,
		WebClient_NO_BEHAVIORS = 32768,
		WebClient_NO_METACHARSET = 65536,
		WebClient_URL_ENCODING_DISABLE_UTF8 = 131072,
		WebClient_URL_ENCODING_ENABLE_UTF8 = 262144,
		WebClient_NOFRAMES = 524288,
		WebClient_FORCEOFFLINE = 268435456,
		WebClient_NO_CLIENTPULL = 536870912,
		WebClient_SILENT = 1073741824,
		/// <summary>
		/// -2147483648 is int.MinValue, the sign bit, so any mask holding this flag is a negative
		/// int.
		/// </summary>
		WebClient_OFFLINEIFNOTCONNECTED = -2147483648,
		/// <summary>
		/// 8064 = 128+256+512+1024+2048+4096, which is NO_SCRIPTS, NO_JAVA, NO_RUNACTIVEXCTLS,
		/// NO_DLACTIVEXCTLS, DOWNLOADONLY and NO_FRAMEDOWNLOAD combined; WebClientClass starts its
		/// Flags at this value.
		/// </summary>
		WebClient_DEFAULT_OPTIONS = 8064,
		WebClientDoRedirect = 1,
		WebClientAlwaysRecreateTracker = 2,
		WebClientRecreateOnException = 4,
		WebClientStripBeginEndHTMLComments = 8,
		DownloadImages = 16,
		WebClientProgressVisible = 1048576,
		DownloadObjects = 2097152,
		DownloadEmbeds = 4194304,
		DownloadCSS = 8388608,
		WebClientSilentMode = 1073741824,
	}
	
	[Guid("D4DA663B-C730-4798-939F-0614786D2F2F")]
	[TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
	[ComImport]
	public interface IWebClient
	{
		[DispId(1610743826)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		void Load([In, MarshalAs(UnmanagedType.BStr)] string bsURL);
		
		[DispId(1610743827)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		void Save([In, MarshalAs(UnmanagedType.BStr)] string bsFileName);
		
		[DispId(1610743828)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		void Abort();
		
		[DispId(0x00000001)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		void LoadHtml([In, MarshalAs(UnmanagedType.BStr)] string bsHtml);

		WebClientOptions Flags { get; set; }
		bool DownloadNonHtml { get; set; }
		string UserName { get; set; }
		string Password { get; set; }
		string Error { get; }
		string ContentType { get; }
		int ContentLength { get; }
		int HTTPStatusCode { get; }
		string ResolvedURL { get; }
		HTMLDocWrapper HTMLDocument { get; }
	}

	[Guid("D4DA663B-C730-4798-939F-0614786D2F2F")]
	[CoClass(typeof(WebClientClass))]
	[ComImport]
	public interface WebClient : IWebClient, IWebClientEvent_Event
	{
	}
}
