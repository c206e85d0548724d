/*
 * Turns the filter node of one report in the report XML into chart bins. Each criteria child is
 * one bin, and the children's document order gives the bin indexes that GetLabels, GetColors and
 * GetThresholdID all share. Labels and colors are cached after their first read.
 */
#region Using Directives

using System;
using System.Drawing;
using System.Xml;
using RaltaFen.DataAccessLayer;

#endregion

namespace ZenteVex.Report
{
	public class ThresholdFilter : IThresholdFilter
	{
        /// <summary>
        /// The node can be null when no Report element with that type has a filter child, and every
        /// method then throws NullReferenceException on first use.
        /// </summary>
        protected ThresholdFilter(XmlNode node)
        {
            filterNode = node;
        }

        public static ThresholdFilter getThresholdFilter(string theReport, XmlDocument theXmlDoc)
        {
            XmlNode filterNode = theXmlDoc.SelectSingleNode("/Reports/Report[@type='" + theReport + "']/filter");
            return new ThresholdFilter(filterNode);
        }

        public string[] GetLabels()
        {
            XmlNodeList lCriteria = filterNode.SelectNodes("criteria");
            labels = new string[lCriteria.Count];

            int lCriteriaCount = 0;
            foreach (XmlNode aCriteria in lCriteria)
            {
                string lLabel = aCriteria.Attributes["label"].Value;
                labels[lCriteriaCount++] = lLabel;
            }
            return labels;
        }

        public int GetThresholdCount()
        {
            XmlNodeList lCriteria = filterNode.SelectNodes("criteria");
            return lCriteria.Count;
        }

        public int GetThresholdID(ChartDataPoint rdp)
        {
            TimeSpan ts = rdp.EndDate.Subtract(rdp.StartDate);

            // Example: a span of 4 days and 6 hours gives ts.Days = 4, and with Duration 3 the
            // value is 4 + 1 - 3 = 2.
            int lthresholdVal = ts.Days + 1 - rdp.Duration;

            XmlNodeList lCriteria = filterNode.SelectNodes("criteria");
            int lCriteriaCount = 0;
            foreach (XmlNode aCriteria in lCriteria)
            {
                double lowBoundery = Double.Parse(aCriteria.Attributes["lowboundary"].Value);
                double highBoundery = Double.Parse(aCriteria.Attributes["highboundary"].Value);

                // Both bounds are inclusive and the first matching criterion wins, so overlapping
                // ranges resolve to the lower index. Bounds are parsed on every call using the
                // current culture.
                if ((lthresholdVal >= lowBoundery) && (lthresholdVal <= highBoundery))
                {
                    return lCriteriaCount;
                }
                lCriteriaCount++;
            }

            return -1;
        }

        public string GetThresholdLabel(int theID)
        {
            // Fills the cache on first use; an ID outside the range 0 to count-1 throws
            // IndexOutOfRangeException.
            if (labels == null)
                GetLabels();

            return labels[theID];
        }

        public Color GetThresholdColor(int theID)
        {
            if (colors == null)
                GetColors();

            return colors[theID];
        }

        public Color[] GetColors()
        {
            char[] splitter = {','};

            XmlNodeList lCriteria = filterNode.SelectNodes("criteria");
            colors = new Color[lCriteria.Count];

            int lCriteriaCount = 0;
            foreach (XmlNode aCriteria in lCriteria)
            {
                string lColor = aCriteria.Attributes["color"].Value;
                string[] rgbArray = lColor.Split(splitter);

                // A color value that does not split into exactly three comma-separated parts gives
                // Blue. Parts that are not integers, or values outside 0–255, make the parse or
                // FromArgb throw.
                if (rgbArray.Length != 3)
                    colors[lCriteriaCount] = Color.Blue;
                else
                    colors[lCriteriaCount] = Color.FromArgb(int.Parse(rgbArray[0]), int.Parse(rgbArray[1]), int.Parse(rgbArray[2]));

                lCriteriaCount++;
            }

            return colors;
        }

        #region Data Elements

        XmlNode filterNode;

        // variable to get labels once , used with Dropdown List
        string[] labels;

        // variable to get Colors once							
        Color[] colors;

        #endregion
	}
}
