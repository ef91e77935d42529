using System;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using System.Data;
using System.Reflection;
using System.Security;

namespace Brabefen.Reporting.Office
{
    /// <summary>
    /// Represents a multiple bar chart
    /// </summary>
    public class MultiBarChart : Chart
    {
        private DataTable m_data;
        private DataColumn[] m_vertAxes;
        private Dictionary<string, double[]> m_dictionary = new Dictionary<string, double[]>();

        /// <summary>
        /// Calls Initialize Chart
        /// </summary>
        /// <param name="sRootDir"></param>
        /// <param name="sName"></param>
        /// <param name="sTitle"></param>
        /// <param name="data"></param>
        /// <param name="horizAxis"></param>
        /// <param name="vertAxes"></param>
        public MultiBarChart(string sRootDir, string sName, string sTitle, DataTable data, DataColumn horizAxis, params DataColumn[] vertAxes) : base(sName, sTitle)
        {
            m_sHorizTitle = horizAxis.ColumnName;
            m_vertAxes = vertAxes;
            m_data = data;

            if (data.Rows != null)
            {
                string sCat;
                double[] iaSeries;
                int j;

                foreach (DataRow row in data.Rows)
                {
                    try
                    {
                        sCat = row[horizAxis].ToString();
                        iaSeries = new double[m_vertAxes.Length];
                        for (j = 0; j < iaSeries.Length; j++)
                            iaSeries[j] = Convert.ToDouble(row[vertAxes[j]]);
                        m_dictionary.Add(sCat, iaSeries);
                    }
                    catch (Exception) //If certain types of data exist, using this program to create the multibarchart may not be an option (at least not with the old algorithm).
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Returns the chart including the data from the data table and the assigned properties.
        /// </summary>
        /// <returns></returns>
        public override string EmbeddedResource
        {
            get
            {
                return "Brabefen.Reporting.OfficeDocModel.Resources.word.charts.chart3.xml";
            }
        }

        private string m_sHorizTitle;
        /// <summary>
        /// Gets or sets the Horizontal Title of the Chart
        /// </summary>
        public string HorizTitle
        {
            set
            {
                m_sHorizTitle = value;
            }
            get
            {
                return m_sHorizTitle;
            }
        }        

        #region Helper Methods

        /// <summary>
        /// Creates a chart series based on the DataTable at the index given.
        /// </summary>
        /// <param name="iSeries"></param>
        /// <returns></returns>
        private string Series(int iSeries)
        {
            char chCol = IntToColChar(iSeries);
            string sCol = "Sheet1!$" + chCol + "$1";
            string sSeriesData = SecurityElement.Escape(m_vertAxes[iSeries - 1].ColumnName);

            return @"<c:ser><c:idx val=""" + (iSeries-1) + @""" /><c:order val=""" + (iSeries-1) + @""" /><c:tx><c:strRef><c:f>" + sCol + @"</c:f><c:strCache><c:ptCount val=""1"" /><c:pt idx=""0""><c:v>" + sSeriesData + @"</c:v></c:pt></c:strCache></c:strRef></c:tx>" + Categories() + Values(iSeries) + @"</c:ser>";
        }

        /// <summary>
        /// A string representation of the categories for the current chart.
        /// </summary>
        string m_sCat = null;
        private string Categories()
        {
            if (m_sCat == null)
            {
                string[] saKeys = new string[m_dictionary.Keys.Count];
                m_dictionary.Keys.CopyTo(saKeys, 0);

                m_sCat = @"<c:cat><c:strLit><c:ptCount val=""" + saKeys.Length + @""" />";

                for (int i = 0; i < saKeys.Length; i++)
                    m_sCat += @"<c:pt idx=""" + i + @"""><c:v>" + SecurityElement.Escape(saKeys[i]) + @"</c:v></c:pt>";

                m_sCat += @"</c:strLit></c:cat>";
            }
            return m_sCat;
        }
        /// <summary>
        /// The first column of data is the x-axis categories.  All other source columns are rendered as series.
        /// </summary>
        /// <param name="iColumn"></param>
        /// <returns></returns>
        private string Values(int iColumn)
        {
            string[] saKeys = new string[m_dictionary.Keys.Count];
            m_dictionary.Keys.CopyTo(saKeys, 0);
            string sResult;

            sResult = @"<c:val><c:numLit><c:formatCode>General</c:formatCode><c:ptCount val=""" + saKeys.Length + @""" />";

            for (int i = 0; i < saKeys.Length; i++)
                sResult += @"<c:pt idx=""" + i + @"""><c:v>" + XmlConvert.ToString(m_dictionary[saKeys[i]][iColumn-1]) + @"</c:v></c:pt>";

            sResult += "</c:numLit></c:val>";
            return sResult;
        }

        /// <summary>
        /// Gets the String representation of a character for a given integer.
        /// </summary>
        /// <param name="iInt">integer to get the String representation of a character for.</param>
        /// <returns>A character.</returns>
        private static char IntToColChar(int iInt)
        {
            return Convert.ToChar(65 + iInt);
        }
        #endregion

        /// <summary>
        /// Writes the ToXml from a chart template
        /// </summary>
        /// <param name="writer">Writes the XmlNode to the XmlTextWriter</param>
        public override void ToXML(XmlWriter writer)
        {
            if (Title != null)
            {
                XmlNamespaceManager xmlnsmgr = new XmlNamespaceManager(XmlDoc.NameTable);
                xmlnsmgr.AddNamespace("c", CHART_NAMESPACE_URI);
                xmlnsmgr.AddNamespace("a", "http://schemas.openxmlformats.org/drawingml/2006/main");
                XmlNode TitleNode = XmlDoc.SelectSingleNode("//c:title//a:t", xmlnsmgr) ??
                                    XmlDoc.SelectSingleNode("//c:tx//c:v", xmlnsmgr);
                TitleNode.InnerText = Title;
            }
            if(!String.IsNullOrEmpty(HorizTitle))
            {
                XmlNamespaceManager xmlnsmgr = new XmlNamespaceManager(XmlDoc.NameTable);
                xmlnsmgr.AddNamespace("c", CHART_NAMESPACE_URI);
                xmlnsmgr.AddNamespace("a", "http://schemas.openxmlformats.org/drawingml/2006/main");
                XmlNode TitleNode = XmlDoc.SelectSingleNode("//c:catAx//a:t", xmlnsmgr);
                TitleNode.InnerText = HorizTitle;
            }
            XmlNamespaceManager ns = new XmlNamespaceManager(XmlDoc.NameTable);
            ns.AddNamespace("c", CHART_NAMESPACE_URI);
            
            XmlNode BarChart = XmlDoc.SelectSingleNode("//c:plotArea/c:barChart", ns);

            XmlNode Last = BarChart.SelectSingleNode("./c:grouping", ns);

            if (BarChart != null && Last != null && m_dictionary != null)
            {
                for (int i = 1; i <= m_vertAxes.Length; i++)
                {
                    string sXml = Series(i);
                    XmlTextReader reader = new XmlTextReader(new StringReader(sXml));
                    reader.Namespaces = false;
                    XmlNode node = XmlDoc.ReadNode(reader);

                    Last = BarChart.InsertAfter(node, Last);
                }
            }

            XmlDoc.Save(writer);
            XmlDoc = null;
        }

        public override void ToXML(DocRelationships docRelation, XmlWriter writer)
        {
            #region Create xml node
            XmlDocument xdoc = new XmlDocument();
            using (Stream oDocStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Brabefen.Reporting.OfficeDocModel.Resources.template.multibarChartRun.xml"))
                xdoc.Load(oDocStream);
            XmlNamespaceManager nsDoc = new XmlNamespaceManager(xdoc.NameTable);
            nsDoc.AddNamespace("w", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
            nsDoc.AddNamespace("c", CHART_NAMESPACE_URI);
            nsDoc.AddNamespace("wp", "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing");

            XmlNode nodeRoot = xdoc.SelectSingleNode("//w:p", nsDoc);
            XmlNode sectPR = xdoc.SelectSingleNode("//w:sectPr", nsDoc);
            XmlNode chartNode = nodeRoot.SelectSingleNode("//c:chart", nsDoc);
            chartNode.Attributes["r:id"].Value = "rId" + docRelation.GetRIDByTarget(RelativePath);
            //image size
            XmlNode extentNode = chartNode.SelectSingleNode("//wp:extent", nsDoc);
            if (extentNode == null)
                throw new Exception("Chart Xml does not contain the required extent element.");

            double cx = Math.Round(Width * 12700);
            double cy = Math.Round(Length * 12700);
            //The set size is 16:9, if chart is based on another size it will throw off the aspect ratio, so we will use a predefined instead.
            if (AutoGenerateSize)
            {
                cx = Math.Round(5.40004E+06);
                cy = Math.Round(1.9799935E+06);
                // The chart height is increased for longer category text
                string sLongStr = this.GetLongestCatString();
                int iHeightMlpr = 1;
                while (sLongStr.Length > 28)
                {
                    iHeightMlpr++;
                    string sMinCut = sLongStr.Substring(0, 29);
                    if (sMinCut[sMinCut.Length - 1] == ' ' || sMinCut[sMinCut.Length - 1] == '-' || sMinCut[sMinCut.Length - 2] == ' ' || sMinCut[sMinCut.Length - 2] == '-')
                        sLongStr = sLongStr.Remove(0, 28);
                    else
                    {
                        int iIndKeepDash = sMinCut.IndexOf('-');
                        int iIndRemSpc = sMinCut.IndexOf(' ');
                        int iCut = 28;
                        if (iIndRemSpc > iIndKeepDash)
                            iCut = iIndRemSpc;
                        else if (iIndKeepDash > iIndRemSpc)
                            iCut = iIndKeepDash;
                        sLongStr = sLongStr.Remove(0, iCut + 1);
                    }
                }
                double dInch = 45.354;
                double dSpcBtwn = 7;
                double dNewCy = Math.Round((m_dictionary.Count * iHeightMlpr * 11 * 12700) + (dInch * 12700) + (dSpcBtwn * m_dictionary.Count * 12700));
                cy = cy < dNewCy ? dNewCy : cy;
            }
            extentNode.Attributes["cx"].Value = cx.ToString();
            extentNode.Attributes["cy"].Value = cy.ToString();

            
            writer.WriteNode(new XmlNodeReader(nodeRoot), false);
            writer.WriteNode(new XmlNodeReader(sectPR), false);
            #endregion

        }

        /// <summary>
        /// Checks to see if the objects are equal.
        /// </summary>
        /// <param name="component">The object to check for equality.</param>
        /// <returns>true if the objects are equal; false otherwise.</returns>
        public override bool IsEqual(object component)
        {
            MultiBarChart mbc = component as MultiBarChart;
            if (mbc == null)
                return false;
            if (mbc.Name != this.Name)
                return false;
            if (mbc.Title != this.Title)
                return false;
            if (mbc.m_data != this.m_data)
                return false;
            if (mbc.m_sHorizTitle != this.m_sHorizTitle)
                return false;
            return true;
        }

    }//end of MultiBarChart class
}//end of namespace Brabefen.Reporting.Office
