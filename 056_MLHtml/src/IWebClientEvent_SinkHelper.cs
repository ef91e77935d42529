/*
 * Receives IWebClientEvent callbacks and forwards each one to the delegate stored in the matching
 * public field. It does nothing when that field is null. The constructor leaves every field null
 * and the cookie at 0, so they only change through outside assignment to these public fields.
 */
using System;
using System.Runtime.InteropServices;


#pragma warning disable 1591

namespace MLHtml
{
    [ClassInterface(ClassInterfaceType.None)]
    [TypeLibType(TypeLibTypeFlags.FHidden)]
    public sealed class IWebClientEvent_SinkHelper : IWebClientEvent
    {
        //
        // Constructor for IWebClientEvent_SinkHelper
        //
        internal IWebClientEvent_SinkHelper()
        {
            m_dwCookie = 0;

            m_StartLoadingDelegate = null;
            m_ProgressDelegate = null;
            m_StopLoadingDelegate = null;
        }

        //
        // Callback methods for IWebClientEvent_Event
        //
        public void StartLoading()
        {
            // Reading the field into a local first means that a concurrent change of the field to
            // null, between the test and the call, cannot cause a NullReferenceException.
            IWebClientEvent_StartLoadingEventHandler tempDelegate = m_StartLoadingDelegate;
            if (tempDelegate != null)
            {
                tempDelegate();
                return;
            }
        }

        public void Progress(int iProgress, int iProgressMax, int iStatusCode, string bsMessage)
        {
            // All four arguments go to the delegate unchanged, including a null bsMessage.
            IWebClientEvent_ProgressEventHandler tempDelegate = m_ProgressDelegate;
            if (tempDelegate != null)
            {
                tempDelegate(iProgress, iProgressMax, iStatusCode, bsMessage);
                return;
            }
        }

        public void StopLoading()
        {
            IWebClientEvent_StopLoadingEventHandler tempDelegate = m_StopLoadingDelegate;
            if (tempDelegate != null)
            {
                tempDelegate();
                return;
            }
        }

        //
        // Public fields for IWebClientEvent_SinkHelper
        //
        public IWebClientEvent_StartLoadingEventHandler m_StartLoadingDelegate;
        public IWebClientEvent_ProgressEventHandler m_ProgressDelegate;
        public IWebClientEvent_StopLoadingEventHandler m_StopLoadingDelegate;
        public int m_dwCookie;
    }
}
