/*
 * Shared helpers for workflow graphic packagers. GetImage decodes a graph's stored graphic,
 * outlines nodes named by a directive and optionally rescales it, returning PNG bytes with the
 * resulting size and scale factors; ShouldHighlight decides for each node whether it or a
 * composite ancestor matches. CleanupTemporaryDirectories records a directory in the item property
 * store and purges directories recorded more than five days earlier. The class holds no instance
 * state.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Threading;
using System.Web.Services;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

using ZenteVex.Core;
using ZenteVex.Item;
using ZenteVex.Model;
using ZenteVex.WorkFlow;
using SVCore = ZenteVex.SVCore;
using ZenteVex.SVCore;
using ZenteVex.SharePoint.Impl;

namespace ZenteVex.Package
{
    /// <summary>
    /// Summary description for WorkflowGraphicPackagerCommon.
    /// </summary>
	public class WorkflowGraphicPackagerCommon
	{
        private static SVLogger logger = SVLogManager.GetLogger(
            MethodInfo.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger(
			"Trace." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger(
			"Timer." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());

		/// <summary>
		/// The outline sits this many pixels outside the node's bounds on each side.
		/// </summary>
		private const int HIGHLIGHT_MARGIN = 6;
		/// <summary>
		/// Number of one-pixel lines drawn inward on each side, so the outline is this many pixels
		/// thick.
		/// </summary>
		private const int HIGHLIGHT_STEP = 3;

        /// <summary>
        /// Expects a CacheDirectoryInfo; any other argument fails the cast. It first records the
        /// given directory with the current time, then deletes every recorded directory older than
        /// five days, so the one just added survives until a later call.
        /// </summary>
        protected void CleanupTemporaryDirectories(Object o)
        {
            trace_logger.Entering();

            CacheDirectoryInfo info = (CacheDirectoryInfo)o;
            Guid site_guid = info.siteGuid;
            Guid web_guid = info.webGuid;
            string directory = info.directory;

            using (IDisposable impersonator = SVUtility.GetSharePointImpersonator())
            {
                SVConfigurationContext config = new SVConfigurationContext(site_guid, web_guid);

                using (ContextWrapper wrapper = SVUtility.GetContextWrapper(config))
                {
                    WFContext ctx = wrapper.GetContext();

                    // The record's value is the directory path and its key a fresh GUID, so the
                    // same directory can be recorded more than once.
                    ItemProperty ip = new ItemProperty(Constants.ITEM_KEY_IMAGE_DIRECTORY_TYPE, Guid.NewGuid().ToString(), "Dir", directory, DateTime.Now, "");
                    ip.Store(ctx);

                    using (SiteWebPair siteWebPair = SVCoreUtility.GetSiteWebPair(site_guid, web_guid))
                    {
                        SPSite site = siteWebPair.Site;
                        SPWeb web = siteWebPair.Web;

                        // Subtract 5 days

                        DateTime previous_five_days = DateTime.Now;
                        previous_five_days = previous_five_days.Subtract(new TimeSpan(5, 0, 0, 0, 0));
   
                        // The cutoff is written in the sortable "s" format, year-month-day then T
                        // and the time, for comparison with CreateDate.
                        ItemProperty[] results = ItemProperty.Query(ctx, "where Type = '" + Constants.ITEM_KEY_IMAGE_DIRECTORY_TYPE + "' and CreateDate < '" + previous_five_days.ToString("s") + "'");

                        if (results != null && results.Length > 0)
                        {
                            for (int i = 0; i < results.Length; i++)
                            {
                                string d = results[i].Value;

                                // A directory that is already gone is skipped, but its record is
                                // still deleted so later queries do not return it again.
                                if (Directory.Exists(d))
                                {
                                    Directory.Delete(d, true);
                                }

                                results[i].Delete(ctx);
                            }
                        }
                    }
                }
            }

            trace_logger.Exiting();
        }

		/// <summary>
		/// Returns true when the node's name equals theNodeName, or when the node has a graph of
		/// its own and its name appears anywhere in theNodeName's node path; a null graph or null
		/// path leaves the result false.
		/// </summary>
		private bool ShouldHighlight(WGWorkflow theWorkflow, WGNode theNode, string theNodeName)
		{
			// Verify if we should high light the given node, which may or may not be a composite
			// node.

			// Verify if the node is the same as the node name.

			bool should_highlight = false;
			if (theNode.Name == theNodeName)
			{
				should_highlight = true;
			}
			
			if (!should_highlight)
			{	
				// Verify if the given node is a composite node parent of the node name.

				WGGraph graph = theWorkflow.GetGraph(theNode.Name);
				if (graph != null)
				{
					string[] path = theWorkflow.GetNodePath(theNodeName);
					if (path != null)
					{
						for (int i = 0; i < path.Length; i++)
						{
							if (theNode.Name == path[i])
							{
								should_highlight = true;
								break;
							}
						}
					}
				}
			}

			return should_highlight;
		}

        /// <summary>
        /// Returns the graphic of the graph at theGraphIndex. With no directive the stored bytes
        /// come back untouched, theSize is their pixel size and the scale is 1 by 1; with a
        /// directive the bitmap is outlined, possibly resized, and re-encoded as PNG even when
        /// nothing changed.
        /// </summary>
        protected byte[] GetImage(WorkflowGraphicPackagerDirective theDirective, WGWorkflow theWorkflow, int theGraphIndex, out Size theSize, out SizeF theScalingSize)
        {
            // Grab selected graph

            WGGraph graph = theWorkflow.Graphs[theGraphIndex];            

            byte[] results = graph.Graphic;
            byte[] buffer = results;

            // A Bitmap built from a stream needs that stream open while it is used, which the
            // nesting of these using blocks provides.
            using (MemoryStream ms1 = new MemoryStream(buffer))
            {
                using (Bitmap bmp = new Bitmap(ms1))
                {
                    Bitmap image = bmp;

                    theSize = bmp.Size;
                    theScalingSize = new SizeF(1, 1);

                    if (theDirective != null)
                    {
                        using (Graphics g = Graphics.FromImage(bmp))
                        {
                            if (theDirective.HighlightedNodes != null)
                            {
                                // For each requested name only the first node in graph.Nodes that
                                // ShouldHighlight accepts is outlined, because of the break after
                                // drawing.
                                foreach (string highlighted_node in theDirective.HighlightedNodes)
                                {
                                    foreach (WGNode node in graph.Nodes)
                                    {
                                        bool should_highlight = ShouldHighlight(theWorkflow, node, highlighted_node);

                                        if (should_highlight)
                                        {
                                            // Three Line Technique

                                            for (int a = 0; a < HIGHLIGHT_STEP; a++)
                                            {
                                                // Example: a node at Left 100, Top 20, Width 50 gets
                                                // its top edge from x 94 to 155 at y 14, 15 and 16
                                                // for a = 0, 1, 2; the other edges step inward the
                                                // same way, giving a three-pixel frame whose outer
                                                // edge lies six pixels from the node.
                                                Point top_left = new Point(node.Left - HIGHLIGHT_MARGIN, node.Top - HIGHLIGHT_MARGIN + a);
                                                Point top_right = new Point(node.Left + node.Width + HIGHLIGHT_MARGIN - 1, node.Top - HIGHLIGHT_MARGIN + a);
                                                g.DrawLine(new Pen(Color.Black), top_left, top_right);

                                                Point left_top = new Point(node.Left - HIGHLIGHT_MARGIN + a, node.Top - HIGHLIGHT_MARGIN);
                                                Point left_bottom = new Point(node.Left - HIGHLIGHT_MARGIN + a, node.Top + node.Height + HIGHLIGHT_MARGIN - 1);
                                                g.DrawLine(new Pen(Color.Black), left_top, left_bottom);

                                                Point right_top = new Point(node.Left + node.Width + HIGHLIGHT_MARGIN - a - 1, node.Top - HIGHLIGHT_MARGIN);
                                                Point right_bottom = new Point(node.Left + node.Width + HIGHLIGHT_MARGIN - a - 1, node.Top + node.Height + HIGHLIGHT_MARGIN - 1);
                                                g.DrawLine(new Pen(Color.Black), right_top, right_bottom);

                                                Point bottom_left = new Point(node.Left - HIGHLIGHT_MARGIN, node.Top + node.Height + HIGHLIGHT_MARGIN - a - 1);
                                                Point bottom_right = new Point(node.Left + node.Width + HIGHLIGHT_MARGIN - 1, node.Top + node.Height + HIGHLIGHT_MARGIN - a - 1);
                                                g.DrawLine(new Pen(Color.Black), bottom_left, bottom_right);
                                            }

                                            break;
                                        }
                                    }
                                }
                            }

                            Size requested_size = theDirective.RequestedSize;

                            // A requested size of 0 by 0 keeps the natural size; when only one
                            // dimension is zero it is derived from the other so the aspect ratio
                            // holds.
                            if (requested_size.Width != 0 || requested_size.Height != 0)
                            {
                                int width = theDirective.RequestedSize.Width;
                                int height = theDirective.RequestedSize.Height;

                                if (width == 0)
                                {
                                    // Example: a 400x200 bitmap with a request of 0x100 gives a
                                    // ratio of 0.5 and a width of 200; the int cast truncates any
                                    // fraction.
                                    float heightRatio = ((float)height) / ((float)bmp.Height);
                                    width = (int)(heightRatio * bmp.Width);
                                }
                                else if (height == 0)
                                {
                                    float widthRatio = ((float)width) / ((float)bmp.Width);
                                    height = (int)(widthRatio * bmp.Height);
                                }

                                // When both requested dimensions are nonzero they are used as
                                // given, so the image can be stretched out of proportion.
                                Bitmap res_img = new Bitmap(width, height);

                                using (Graphics grf = Graphics.FromImage(res_img))
                                {
                                    grf.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                                    grf.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                                    grf.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                                    grf.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                                    // The already outlined bmp is what gets scaled, so the
                                    // highlights carry into the resized image.
                                    grf.DrawImage(bmp, new Rectangle(0, 0, width, height));
                                    image = res_img;
                                }

                                theSize = new Size(width, height);
                                // Each factor is the new size over the original size on that axis;
                                // in the 400x200 to 200x100 example both are 0.5.
                                theScalingSize = new SizeF((float)width / (float)bmp.Width, (float)height / (float)bmp.Height);
                            }

                            MemoryStream ms = new MemoryStream();
                            // image is bmp itself unless resizing replaced it with res_img.
                            image.Save(ms, ImageFormat.Png);
                            ms.Close();
                            // ToArray returns only the PNG data, without the stream's unused
                            // trailing bytes.
                            results = ms.ToArray();
                        }
                    }
                }
            }

            return results;
        }
    }
}
