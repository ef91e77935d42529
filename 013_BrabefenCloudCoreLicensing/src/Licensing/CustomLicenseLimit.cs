/*
 * Holds one free-form license limit as a name and value, both strings with no parsing or
 * validation; Reset sets both to null, matching the state a new instance would have anyway.
 */
using Brabefen.Cloud.Core.Licensing.Interfaces;
using System;
using System.Runtime.Serialization;

namespace Brabefen.Cloud.Core.Licensing.Licensing
{
    [DataContract]
    public class CustomLicenseLimit : ICustomLicenseLimit
    {
        private string _limitName;
        private string _limitValue;

        public CustomLicenseLimit() : base() { Reset(); }

        [DataMember]
        public String LimitName
        {
            get { return this._limitName; }
            set { this._limitName = value; }
        }
        [DataMember]
        public String LimitValue
        {
            get { return this._limitValue; }
            set { this._limitValue = value; }
        }
        private void Reset()
        {
            this._limitName = null;
            this._limitValue = null;
        }
    }
}
