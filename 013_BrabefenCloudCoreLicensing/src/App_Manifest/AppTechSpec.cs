/*
 * Serializable technical specification section made of a title and a list of detail lines. The
 * constructor gives it an empty Details list and a null title.
 */
using Brabefen.Cloud.Core.Licensing.Interfaces.App_Manifest;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Brabefen.Cloud.Core.Licensing.App_Manifest
{
    [DataContract]
    public class AppTechSpec : IAppTechSpec
    {
        private IList<IAppSpecDetail> _details;
        private string _title;

        public AppTechSpec()
        {
            Reset();
        }

       [DataMember]
        public IList<IAppSpecDetail> Details
        {
            get { return _details; }
            // Setting Details to null replaces the list, so code that appends details should check
            // it first.
            set { _details = value; }
        }

        [DataMember]
        public string Title
        {
            get { return _title; }
            set { _title = value; }
        }

        private void Reset()
        {
            _details = new List<IAppSpecDetail>();
            _title = null;
        }
    }
}
