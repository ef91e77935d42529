/*
 * Delegate types for browser notifications. Each Browser handler takes the raising object and its
 * own event argument type and returns nothing, so subscribers get a typed payload for each
 * notification rather than one shared argument class. The final delegate differs: it binds an
 * HTMLDocumentFrame to an MSHTML event object and returns a bool to its invoker.
 */
namespace Brabefen.Website.Browser.InternetExplorer
{
	/// <summary>
	/// Every Browser handler types its sender as object, so a handler must cast it before using any
	/// member of the source.
	/// </summary>
	public delegate void BrowserBeforeNavigate2EventHandler(object sender, BrowserBeforeNavigate2Event e);

	public delegate void BrowserClientToHostWindowEventHandler(object sender, BrowserClientToHostWindowEvent e);

	public delegate void BrowserCommandStateChangeEventHandler(object sender, BrowserCommandStateChangeEvent e);

	/// <summary>
	/// Unlike most delegates here, this one's argument type ends in EventArgs rather than Event, as
	/// does the URL-translation handler's. A handler method must use that exact type name.
	/// </summary>
	public delegate void BrowserContextMenuCancelEventHandler(object sender, BrowserContextMenuCancelEventArgs e);

	public delegate void BrowserDocumentCompleteEventHandler(object sender, BrowserDocumentCompleteEvent e);

	public delegate void BrowserFileDownloadEventHandler(object sender, BrowserFileDownloadEvent e);

	public delegate void BrowserNavigateComplete2EventHandler(object sender, BrowserNavigateComplete2Event e);

	public delegate void BrowserNavigateErrorEventHandler(object sender, BrowserNavigateErrorEvent e);

	/// <summary>
	/// The two new-window delegates use different argument types, so a method written for one
	/// cannot be assigned to the other.
	/// </summary>
	public delegate void BrowserNewWindow2EventHandler(object sender, BrowserNewWindow2Event e);

	public delegate void BrowserNewWindowEventHandler(object sender, BrowserNewWindowEvent e);

	public delegate void BrowserOnFullScreenEventHandler(object sender, BrowserOnFullScreenEvent e);

	public delegate void BrowserOnMenuBarEventHandler(object sender, BrowserOnMenuBarEvent e);

	public delegate void BrowserOnStatusBarEventHandler(object sender, BrowserOnStatusBarEvent e);

	public delegate void BrowserOnTheaterModeEventHandler(object sender, BrowserOnTheaterModeEvent e);

	public delegate void BrowserOnToolBarEventHandler(object sender, BrowserOnToolBarEvent e);

	public delegate void BrowserOnVisibleEventHandler(object sender, BrowserOnVisibleEvent e);

	public delegate void BrowserPrintTemplateInstantiationEventHandler(object sender, BrowserPrintTemplateInstantiationEvent e);

	public delegate void BrowserPrintTemplateTeardownEventHandler(object sender, BrowserPrintTemplateTeardownEvent e);

	public delegate void BrowserPrivacyImpactedStateChangeEventHandler(object sender, BrowserPrivacyImpactedStateChangeEvent e);

	public delegate void BrowserProgressChangeEventHandler(object sender, BrowserProgressChangeEvent e);

	public delegate void BrowserPropertyChangeEventHandler(object sender, BrowserPropertyChangeEvent e);

	public delegate void BrowserSetSecureLockIconEventHandler(object sender, BrowserSetSecureLockIconEvent e);

	public delegate void BrowserStatusTextChangeEventHandler(object sender, BrowserStatusTextChangeEvent e);

	public delegate void BrowserTitleChangeEventHandler(object sender, BrowserTitleChangeEvent e);

	/// <summary>
	/// This is the second delegate whose argument type carries the EventArgs suffix instead of
	/// Event.
	/// </summary>
	public delegate void BrowserTranslateUrlEventHandler(object sender, BrowserTranslateUrlEventArgs e);

	public delegate void BrowserUpdatePageStatusEventHandler(object sender, BrowserUpdatePageStatusEvent e);

	public delegate void BrowserWindowClosingEventHandler(object sender, BrowserWindowClosingEvent e);

	/// <summary>
	/// The four position and size delegates and the resizable one each have their own argument
	/// type, so each window-geometry notification is handled separately.
	/// </summary>
	public delegate void BrowserWindowSetHeightEventHandler(object sender, BrowserWindowSetHeightEvent e);

	public delegate void BrowserWindowSetLeftEventHandler(object sender, BrowserWindowSetLeftEvent e);

	public delegate void BrowserWindowSetResizableEventHandler(object sender, BrowserWindowSetResizableEvent e);

	public delegate void BrowserWindowSetTopEventHandler(object sender, BrowserWindowSetTopEvent e);

	public delegate void BrowserWindowSetWidthEventHandler(object sender, BrowserWindowSetWidthEvent e);

	/// <summary>
	/// This is the only delegate here with a non-void result, and its bool goes back to whatever
	/// invokes it. Its sender is typed as HTMLDocumentFrame rather than object, so handlers need no
	/// cast.
	/// </summary>
	public delegate bool HTMLEvent(HTMLDocumentFrame sender, mshtml.IHTMLEventObj e);
}
