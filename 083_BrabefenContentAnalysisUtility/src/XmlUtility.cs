/*
 * Builds and searches XElement trees. The CreateElement overloads make an element that is empty,
 * has several attributes, has one attribute, or holds text. The extension methods append children,
 * or find a single descendant by name and an optional attribute value.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Brabefen.ContentAnalysis.Utility
{
    public static class XmlUtility
    {
        public static XElement CreateElement(string elementName)
        {
            return new XElement(elementName);
        }
        public static XElement CreateElement(string elementName, List<KeyValuePair<string, string>> attributes)
        {
            var element = new XElement(elementName);
            foreach (var attribute in attributes)
            {
                // Setting a null value removes the attribute instead of adding it.
                element.SetAttributeValue(attribute.Key, attribute.Value);
            }
            return element;
        }
        public static XElement CreateElement(string elementName, string attributeName, string attributeValue)
        {
            var element = new XElement(elementName);
            element.SetAttributeValue(attributeName, attributeValue);
            return element;
        }
        /// <summary>
        /// Differs from the one-attribute overload only in argument count: two strings give text
        /// content, three give an attribute.
        /// </summary>
        public static XElement CreateElement(string elementName, string elementValue)
        {
            return new XElement(elementName, elementValue);
        }
        public static void AddChildNodes(this XElement parentElement, XElement[] xElementCollection)
        {
            foreach (var item in xElementCollection)
            {
                parentElement.Add(item);
            }
        }
        public static XElement GetChildNode(this XElement manifestDocument, string elementName)
        {
            // Searches all descendants, not only direct children; returns null when none is found
            // and throws if more than one matches.
            return manifestDocument.Descendants(elementName).Select(field => field).SingleOrDefault();
        }
        public static XElement GetChildNode(this XElement manifestDocument, string elementName, string attributeName, string attributeValue)
        {
            // The attribute name must match exactly, but its value is compared ignoring case.
            return manifestDocument.Descendants(elementName).Where(field => field.Attribute(attributeName) != null && field.Attribute(attributeName).Value.Equals(attributeValue, System.StringComparison.OrdinalIgnoreCase)).SingleOrDefault();
        }
    }
}
