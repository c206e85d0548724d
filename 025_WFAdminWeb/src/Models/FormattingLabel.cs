/*
 * Turns a block of log text into HTML or into plain text for display. The text is split into lines
 * first. When filter strings are set, only matching lines and a window of surrounding context
 * lines are kept. GetFormattedContent then HTML-encodes each line, wraps any line containing a
 * directive's match text in a span with that directive's CSS class, and ends every line with a br
 * tag. GetUnFormattedContent just rejoins the kept lines with newlines. Both return an empty
 * string for null or empty text, and all state is set in the constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Web.UI;

using ZenteVex.SVCore;

namespace WFAdminWeb.Models
{
    public class FormattingLabel
    {
        #region private variables

        /// <summary>
        /// The loggers are static and shared by all instances. Inside a static initializer,
        /// GetCurrentMethod is the type initializer, so DeclaringType names this class. The trace
        /// logger gets a "Trace." prefix for its entry and exit records.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        private string m_strText;
        private List<FormattingDirective> m_lstFormattingDirectives;
        private List<string> m_lstFilterDirectives;
        /// <summary>
        /// The number of lines kept before and after each filter match; 0 keeps only the matching
        /// lines.
        /// </summary>
        private int m_nContextLines;
        #endregion
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="FormattingLabel"/> class.
        /// </summary>
        /// <param name="strText">The STR text.</param>
        /// <param name="nContextLine">The n context line.</param>
        /// <param name="lstFormattingDirective">The LST formatting directive.</param>
        /// <param name="lstFilterDirective">The LST filter directive.</param>
        public FormattingLabel(
                                string strText,
                                int nContextLine,
                                List<FormattingDirective> lstFormattingDirective,
                                List<string> lstFilterDirective)
        {
            m_strText = strText;
            m_lstFormattingDirectives = lstFormattingDirective;
            m_lstFilterDirectives = lstFilterDirective;
            m_nContextLines = nContextLine;
        }

        #endregion

        #region public methods

        /// <summary>
        /// Gets the formatted content.
        /// </summary>
        /// <returns></returns>
        public string GetFormattedContent()
        {
            trace_logger.Entering();
            // The HtmlTextWriter writes into this StringWriter, and the StringWriter's text is the
            // result. Nothing is written when the content is empty.
            StringWriter oStringWriter = new StringWriter();
            HtmlTextWriter oHtmlTextWriter = new HtmlTextWriter(oStringWriter);

            // Get Content
            string strContent = m_strText;


            if ((strContent != null) && (strContent.Length > 0))
            {
                var astrLines = GetContentLines(strContent);

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Log lines.");
                    logger.Debug("{0}", string.Join(",", astrLines));
                }

                ProcessDirective(oHtmlTextWriter, astrLines);
            }
            
            trace_logger.Exiting();
            return oStringWriter.ToString();
        }

        public string GetUnFormattedContent()
        {
            trace_logger.Entering();

            // Get Content
            string strContent = m_strText;
            StringBuilder sb = new StringBuilder();


            if ((strContent != null) && (strContent.Length > 0))
            {
                var astrLines = GetContentLines(strContent);

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Log lines.");
                    logger.Debug("{0}", string.Join(",", astrLines));
                }

                foreach (var line in astrLines)
                    sb.AppendLine(line);
            }

            trace_logger.Exiting();
            return sb.ToString();
        }

        /// <summary>
        /// Processes the directive.
        /// </summary>
        /// <param name="oHtmlTextWriter">The o HTML text writer.</param>
        /// <param name="astrLines">The array of LST strings.</param>
        private void ProcessDirective(HtmlTextWriter oHtmlTextWriter, string[] astrLines)
        {
            trace_logger.Entering();
            for (int i = 0; i < astrLines.Length; i++)
            {

                string strLine = astrLines[i];

                bool bMatched = false;

                // Directives are tested in list order, and the first whose Match text occurs in
                // the line wins. A null or empty list leaves every line unstyled.
                if ((m_lstFormattingDirectives != null) && (m_lstFormattingDirectives.Count > 0))
                {

                    foreach (FormattingDirective oFormattingDirective in m_lstFormattingDirectives)
                    {
                        if (strLine.IndexOf(oFormattingDirective.Match) != -1)
                        {
                            // Format is written verbatim as the span's class name; for example,
                            // "sv-logerror" gives <span class="sv-logerror">.
                            oHtmlTextWriter.WriteLine("<span class=\"" + oFormattingDirective.Format + "\">");
                            // Each line is HTML-encoded before the tags are written around it.
                            // Spaces become &nbsp; so the alignment of log columns survives HTML
                            // rendering.
                            strLine = Utility.Server.HtmlEncode(strLine);
                            strLine = strLine.Replace(" ", "&nbsp;");
                            oHtmlTextWriter.WriteLine(strLine);
                            oHtmlTextWriter.WriteLine("</span>");
                            oHtmlTextWriter.WriteLine("<br/>");

                            bMatched = true;
                            break;
                        }
                    }
                }

                // Unmatched lines get the same encoding and line break, but no span.
                if (!bMatched)
                {
                    strLine = Utility.Server.HtmlEncode(strLine);
                    strLine = strLine.Replace(" ", "&nbsp;");
                    oHtmlTextWriter.WriteLine(strLine);
                    oHtmlTextWriter.WriteLine("<br/>");
                }
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Gets the content lines.
        /// </summary>
        /// <param name="theText">The text.</param>
        /// <returns></returns>
        private string[] GetContentLines(string theText)
        {
            trace_logger.Entering();
            // Listing "\r\n" before the single characters keeps Windows line ends from producing
            // an extra empty line. StringSplitOptions.None keeps blank lines, so text ending in a
            // newline yields a final empty entry.
            string[] astrLines = theText.Split(new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);

            // With no filters, every line is returned untouched. Otherwise, only lines containing
            // at least one filter string (a case-sensitive substring test) survive, together with
            // their context lines.
            if ((m_lstFilterDirectives != null) && (m_lstFilterDirectives.Count > 0))
            {
                List<string> lstLines = new List<string>();

                // The index of the last line already copied to lstLines, so overlapping windows
                // never copy a line twice; -1 means no line has been kept yet.
                int nLastKept = -1;

                for (int linenum = 0; linenum < astrLines.Length; linenum++)
                {
                    string strLine = astrLines[linenum];
                    bool isFiltered = true;
                    foreach (string strFilter in m_lstFilterDirectives)
                    {
                        if (strLine.IndexOf(strFilter) != -1)
                        {
                            isFiltered = false;
                            break;
                        }
                    }

                    if (!isFiltered)
                    {
                        // add context
                        int min = Math.Max(linenum - m_nContextLines, 0);

                        // don't add context if it overlaps the last line we kept
                        min = Math.Max(nLastKept + 1, min);

                        int max = Math.Min(linenum + m_nContextLines, astrLines.Length - 1);

                        for (int contextNumber = min; contextNumber <= max; contextNumber++)
                        {
                            lstLines.Add(astrLines[contextNumber]);
                        }

                        // Jumping to the window end means lines inside a kept window are not
                        // tested again. The loop's increment resumes scanning at max + 1.
                        linenum = max;
                        nLastKept = max;
                    }
                }

                astrLines = lstLines.ToArray();
            }
            trace_logger.Exiting();
            return astrLines;
        }

        #endregion

        #region Inner Classes

        /// <summary>
        /// Inner class
        /// </summary>
        public class FormattingDirective
        {
            /// <summary>
            /// An immutable pair: Match is the substring looked for in a line, and Format is the
            /// CSS class applied when it is found.
            /// </summary>
            private string m_strMatch;
            private string m_strFormat;

            /// <summary>
            /// Initializes a new instance of the <see cref="FormattingDirective"/> class.
            /// </summary>
            /// <param name="theMatch">The match.</param>
            /// <param name="theFormat">The format.</param>
            public FormattingDirective(string theMatch, string theFormat)
            {
                m_strMatch = theMatch;
                m_strFormat = theFormat;
            }

            /// <summary>
            /// Gets the match.
            /// </summary>
            /// <value>The match.</value>
            public string Match { get { return m_strMatch; } }

            /// <summary>
            /// Gets the format.
            /// </summary>
            /// <value>The format.</value>
            public string Format { get { return m_strFormat; } }
        }

        #endregion
    }
}
