using System;
using System.Text;

namespace Brabefen.Website.Browser.XHtml
{
    /* 
     * This class provides utility methods for processing XHTML
     */
    public static class XHtmlUtilities
    {
        // Releases a COM object; the MLHtml stand-in's objects (stubs/MLHtml.Server) are managed and need no release.
        public static void ReleaseComObject(object o)
        {
            if (o != null && System.Runtime.InteropServices.Marshal.IsComObject(o))
                System.Runtime.InteropServices.Marshal.ReleaseComObject(o);
        }

        /*
         * Replace the non printable ascii control characters, and their numeric character references, with '-'.
         * These cause the parsing of the XML document to fail when read via an Xml Reader.
         * The control characters 9,10,13 are white space characters tab, line feed and carriage return, which are legal.
         * The control character 0 is the null character
        */
        public static string StripAsciiControls(string sText)
        {
            StringBuilder str = new StringBuilder(sText);
            CharEnumerator charEnum = sText.GetEnumerator();
            for(int offset = 0; charEnum.MoveNext(); ++offset)
            {
                if (IsIllegalControl(charEnum.Current))
                    str[offset] = '-';
            }
            for (int i = '\x0'; i <= '\x1F'; i++)
            {
                if (IsIllegalControl(i))
                {
                    str.Replace("&#" + i + ";", "&#45;");
                }
            }
            return str.ToString();
        }

        // Every control character below 0x20 except tab (9), line feed (10) and carriage return (13).
        private static bool IsIllegalControl(int c)
        {
            return c < 0x20 && c != 9 && c != 10 && c != 13;
        }

    }


}
