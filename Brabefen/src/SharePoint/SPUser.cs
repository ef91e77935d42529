using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Brabefen.SharePoint
{
    public class SPUser
    {
        internal SPUser(XmlNode userXml)
        {
            LoginName = userXml.GetAttributeValue("LoginName");
            Name = userXml.GetAttributeValue("Name");
            Email = userXml.GetAttributeValue("Email");
            IsSiteAdmin = userXml.GetAttributeValue("IsSiteAdmin") == "True";
        }

        public string LoginName { get; private set; }
        public string Name { get; private set; }
        public string Email { get; private set; }
        public bool IsSiteAdmin { get; private set; }
    }

    /// <summary>The users of a site, from the reader's Users/User XML.</summary>
    public class SPUserCollection
    {
        private readonly List<SPUser> m_users;

        internal SPUserCollection(string usersXml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(usersXml);
            m_users = doc.SelectNodes("//User").Cast<XmlNode>().Select(u => new SPUser(u)).ToList();
        }

        /// <summary>The user with this login, or null.</summary>
        public object GetByLoginName(string loginName)
        {
            return m_users.FirstOrDefault(u => string.Equals(u.LoginName, loginName, StringComparison.OrdinalIgnoreCase));
        }
    }
}
