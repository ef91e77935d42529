/*
 * Reads an attribute or child-element text from an XElement, falling back to a caller-supplied
 * default when it is absent.
 */
using System.Xml.Linq;
using System.Linq;

namespace Brabefen.Cloud.Core.Server.Utilities
{
    public static class XElementExtensions
    {
        public static string PeekAttribute(this XElement elt, XName name, string defaultValue)
        {
            // XML allows at most one attribute per name, so this count check acts as a presence
            // test.
            if (elt.Attributes(name).Count() == 1)
                return elt.Attribute(name).Value;
            else
                return defaultValue;
        }

        public static string PeekElement(this XElement elt, XName name, string defaultValue = "")
        {
            // Element returns only the first child with this name, and its Value joins all of its
            // descendant text.
            var element = elt.Element(name);
            if (element != null)
                return element.Value;
            return defaultValue;
        }
    }
}
