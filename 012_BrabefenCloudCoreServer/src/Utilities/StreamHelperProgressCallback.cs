/*
 * Declares a progress callback that takes a sender, an event and extra data, and returns a result
 * code.
 */
namespace Brabefen.Cloud.Core.Server.Utilities
{
	public delegate StreamHelperResultCodes StreamHelperProgressCallback(object sender, StreamHelperProgressEvent e, params object[] data);
}
