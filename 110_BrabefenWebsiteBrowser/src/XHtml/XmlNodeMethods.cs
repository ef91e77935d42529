using System.Text;
using System.Xml;
using System.Runtime.InteropServices;
using Brabefen.Website.Browser.InternetExplorer;
using MLHtml;
using mshtml;

namespace Brabefen.Website.Browser.XHtml
{
    /// <summary>
    /// Container class containing methods for converting xml nodes containing html elements
    /// </summary>
    public class XmlNodeMethods
    {
        /// <summary>
        /// Structure for containing XPath information, having a xpath name and a XPath string
        /// </summary>
        public class XPathPair
        {
			public string PathName;
			public string PathValue;

			/// <summary>
			/// Constructor for XPathPair, taking a strPathName and a strPathPair variable as the only arguments.
			/// </summary>
			/// <param name="strPathName">Name to use in the XPath Name variable</param>
			/// <param name="strPathPair">Value to use in the Node Path variable</param>
			public XPathPair(string strPathName, string strPathPair)
			{
				PathName = strPathName;
				PathValue = strPathPair;
			}
        }
        
        public static string GetNodePath(IHTMLDOMNode node)
        {
			HTMLDocWrapperClass wrapper = new HTMLDocWrapperClass();
			string strNodePath = ((IHTMLDocWrapper)wrapper).GetNodePath(node);
			
            XHtmlUtilities.ReleaseComObject(wrapper); //manually release so that the interop doesn't break.
			return strNodePath;
        }

        /// <summary>
        /// Builds an xpath expression for the node, handling attribute,
        /// text and comment nodes.
        /// </summary>
        /// <param name="node">Node to generate the xpath expression from</param>
        /// <returns>XPath expression corresponding to the node</returns>
        public static string GetNodePath(XmlNode node)
        {    
            StringBuilder pathValue = new StringBuilder(64);
            XmlNode searchNode = node;

            while ((searchNode != null) && !(searchNode is XmlDocument))
            {
                string path;

                XmlAttribute attr = searchNode as XmlAttribute;
                if (attr != null)
                    path = "@" + searchNode.Name;
                else if (searchNode is XmlCDataSection || searchNode is XmlText)
                    path = "text()";
                else if (searchNode is XmlComment)
                    path = "comment()";
                else
                    path = searchNode.Name;

                int nSameTag = 1;
                XmlNode tempNode = searchNode.PreviousSibling;
                while (tempNode != null)
                {
                    if (tempNode.Name == searchNode.Name)
                        nSameTag++;

                    tempNode = tempNode.PreviousSibling;
                }

                bool bLastTag = false;
                tempNode = searchNode.NextSibling;
                while (tempNode != null)
                {
                    if (tempNode.Name == searchNode.Name)
                    {
                        bLastTag = true;
                        break;
                    }

                    tempNode = tempNode.NextSibling;
                }

                if (nSameTag > 1 || bLastTag)
                    path = path + "[" + nSameTag + "]";

                pathValue.Insert(0, "/" + path);

                if (attr != null)
                    searchNode = attr.OwnerElement;
                else
                    searchNode = searchNode.ParentNode;
            }

            return pathValue.ToString();
        }

        /// <summary>
        /// Wraps a value as an xpath string literal, using concat() when it holds both quote kinds.
        /// </summary>
        private static string ToXPathLiteral(string value)
        {
            string s = value ?? "";
            if (s.IndexOf('\'') < 0)
                return "'" + s + "'";
            if (s.IndexOf('"') < 0)
                return "\"" + s + "\"";
            return "concat('" + s.Replace("'", "',\"'\",'") + "')";
        }

        public static XPathPair GetSelectedPath(XmlNode node, string strSelectedText, int iSelStart, int iSelLen)
        {
            if (node is XmlElement)
                return new XPathPair("\"" + node.Name + "\" nodes", "//" + node.Name);
            else if (node is XmlAttribute)
            {
                XmlAttribute xAttr = (XmlAttribute)node;
                    
                int iValueStart = xAttr.Name.Length + "=\"".Length;
                int iValueEnd = iValueStart + xAttr.Value.Length;

                if (iSelStart >= iValueStart && // go ahead with portion stuff
                    !((iSelStart + iSelLen) > iValueEnd))
                {
                    if (strSelectedText == xAttr.Value.ToString() || iSelLen == 0)
                        return new XPathPair("\"" + xAttr.OwnerElement.Name + "\" nodes where \"" + xAttr.Name +
                            "\" attribute equals: \"" + xAttr.Value + "\"",
                            "//" + xAttr.OwnerElement.Name + "[@" + xAttr.Name + "=" + ToXPathLiteral(xAttr.Value) + "]");
                    else
                        return new XPathPair("\"" + xAttr.OwnerElement.Name + "\" nodes where \"" + xAttr.Name +
                            "\" attribute contains the text: \"" + strSelectedText + "\"",
                            "//" + xAttr.OwnerElement.Name + "[contains(@" + xAttr.Name + "," + ToXPathLiteral(strSelectedText) + ")]");

                }
                else
                    return new XPathPair("\"" + xAttr.OwnerElement.Name + "\" nodes containing \"" + xAttr.Name + "\" attribute",
                        "//" + xAttr.OwnerElement.Name + "[@" + xAttr.Name + "]"); //start selected or end selected
            }
            else if (node is XmlCDataSection || node is XmlText)
            {
                int iValueStart = (node is XmlCDataSection ? "<![CDATA[".Length : 0);
                int iValueEnd = iValueStart + node.Value.Length;

                if (iSelStart >= iValueStart && !((iSelStart + iSelLen) > iValueEnd)) //check within range
                {
                    if (iSelLen != 0)
                        return new XPathPair("\"" + node.ParentNode.Name + "\" nodes containing selected text: \"" +
                            strSelectedText + "\"",
                            "//" + node.ParentNode.Name + "[contains(text()," + ToXPathLiteral(strSelectedText) + ")]");
                    else
                        return new XPathPair("\"" + node.ParentNode.Name + "\" nodes containing selected text: \"" +
                            node.Value + "\"",
                            "//" + node.ParentNode.Name + "[contains(text()," + ToXPathLiteral(node.Value) + ")]"); //start selected or end selected
                }
                else
                    return new XPathPair("\"" + node.ParentNode.Name + "\" nodes containing selected text: \"" +
                        node.Value + "\"",
                        "//" + node.ParentNode.Name + "[contains(text()," + ToXPathLiteral(node.Value) + ")]");
            }

            return new XPathPair("", "");
        }
    }
}
