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
                switch( charEnum.Current )
                {
                    case '\x0':
                    case '\x1':
                    case '\x2':
                    case '\x3':
                    case '\x4':
                    case '\x5':
                    case '\x6':
                    case '\x7':
                    case '\x8':
                    case '\xB':
                    case '\xC':
                    case '\xE':
                    case '\xF':
                    case '\x10':
                    case '\x11':
                    case '\x12':
                    case '\x13':
                    case '\x14':
                    case '\x15':
                    case '\x16':
                    case '\x17':
                    case '\x18':
                    case '\x19':
                    case '\x1A':
                    case '\x1B':
                    case '\x1C':
                    case '\x1D':
                    case '\x1E':
                    case '\x1F':
                            str[offset] = '-';
                            break;

                    default: break;
                }
            }
            for (int i = '\x0'; i <= '\x1F'; i++)
            {
                if ((i >= 14) || (i <= 8) || (i == 11) || (i == 12))
                {
                    str.Replace("&#" + i + ";", "&#45;");
                }
            }
            return str.ToString();
        }

    }


}
