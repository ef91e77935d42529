/*
 * Serializable single line of text within a technical specification, listed in
 * AppTechSpec.Details. The constructor leaves Text null until a caller or deserializer sets it.
 */
using Brabefen.Cloud.Core.Licensing.Interfaces.App_Manifest;
using System.Runtime.Serialization;

namespace Brabefen.Cloud.Core.Licensing.App_Manifest
{
    [DataContract]
    public class AppSpecDetail : IAppSpecDetail
    {
        private string _text;

        public AppSpecDetail()
        {
            Reset();
        }

        [DataMember]
        public string Text
        {
            get { return _text; }
            set { _text = value; }
        }

        private void Reset()
        {
            _text = null;
        }
    }
}
