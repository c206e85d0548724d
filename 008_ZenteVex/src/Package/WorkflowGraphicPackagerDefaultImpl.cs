/*
 * Builds the HTML for a workflow process diagram. It reads the graphic package XML from the
 * process definition, writes one PNG and one CSS file per graph into a new GUID-named cache
 * directory, and returns markup that lays hover and click placeholders over nodes and swimlanes.
 * GetMarkup drives the whole path. It groups the process's assignment history by activity name
 * into tooltip strings and, through CreateLightBoxDiv, into one lightbox div per activity. The
 * constructor's directive decides which of these features are built and whether the inline markup
 * is replaced by a popup launcher link. Once the files are written, a cleanup of cache directories
 * is queued on the thread pool.
 */
namespace ZenteVex.Package
{
using System;
using System.Collections;
using System.Data;
using System.Drawing;
using System.IO;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Xml.Serialization;

using System.Resources;
using System.Reflection;

using ZenteVex.Core;
using ZenteVex.SVCore;
using ZenteVex.WorkFlow;
using ZenteVex.SharePoint.Impl;
using ZenteVex.Model;

	public class WorkflowGraphicPackagerDefaultImpl : WorkflowGraphicPackagerCommon, ZenteVex.Package.IWorkflowGraphicPackager
	{
		/// <summary>
		/// Each category name is the type name, either plain or with a "Trace." or "Timer." prefix,
		/// so each log stream can be set up on its own. trace_logger brackets every method with
		/// Entering and Exiting calls, and logger records progress messages and debug dumps.
		/// </summary>
		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());

		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		
		/// <summary>
		/// Localized labels, tooltip templates and duration formats are looked up by keys of the
		/// form "WorkflowGraphicPackagerDefaultImpl.Name". ResourceManager.GetString returns null
		/// for a key it cannot find.
		/// </summary>
		private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly()); 

		/// <summary>
		/// Format string for the container rule of one graph. {0} is the container id, {1} and {2}
		/// are the rendered image width and height in pixels, and {3} is the PNG file name. Doubled
		/// braces are String.Format escapes for the literal CSS braces. The url starts with ../
		/// because the CSS file is written into a css subfolder, while the PNG sits one level up in
		/// the cache directory.
		/// </summary>
		private const string CSS_TEMPLATE = @"
#{0}
{{
width: {1}px;
height: {2}px;
display: block;
background: url(../{3}) no-repeat;
margin-top: 0px;
text-align: left;
}}
";

		/// <summary>
		/// Absolute positioning rule shared by node and swimlane placeholders. {0} is the element
		/// id, {1} the width, {2} the height, {3} the left margin and {4} the top margin, all
		/// already scaled to the rendered image's pixels.
		/// </summary>
		private const string NODE_CSS_TEMPLATE = @"
#{0}
{{
float: left;
position: absolute;
width: {1}px;
height: {2}px;
margin-left: {3}px;
margin-top: {4}px;
}}
";

		/// <summary>
		/// Appended as is and never passed through String.Format, which is why its braces are
		/// single. It styles the divs that CreateLightBoxDiv marks with class leightbox, plus a
		/// full-page overlay.
		/// </summary>
		private const string LIGHTBOX_CSS_TEMPLATE = @"
.leightbox {
	color: #333;
	display: none;
	position: absolute;
	top: 25%;
	left: 25%;
	width: 50%;
	height: 50%;
	padding: 1em;
	border: 1em solid #B8B8B8;
	background-color: white;
	text-align: left;
	z-index:1001;
	overflow: auto;	
}

#overlay{
	display:none;
	position:absolute;
	top:0;
	left:0;
	width:100%;
	height:100%;
	z-index:1000;
	background-color:#333;
	-moz-opacity: 0.8;
	opacity:.80;
	filter: alpha(opacity=80);
}

.lightbox[id]{ /* IE6 and below Can't See This */    position:fixed;    }#overlay[id]{ /* IE6 and below Can't See This */    position:fixed;    }
";

		/// <summary>
		/// All three are set once by the constructor. configurationContext selects the
		/// configuration that supplies the cache path and URL. directive supplies the binding name
		/// used in every generated id, along with the feature switches. userCollection turns
		/// assignment actors into profiles for the lightbox.
		/// </summary>
		private SVConfigurationContext		configurationContext;
		private WorkflowGraphicPackagerFactoryDirective		directive;
		private SVUserCollection			userCollection;

		/// <summary>
		/// No argument is checked. A null directive fails in GetMarkup at the latest when
		/// directive.GraphicType is read, which happens on every call.
		/// </summary>
		public WorkflowGraphicPackagerDefaultImpl(SVConfigurationContext theConfigurationContext, SVUserCollection theUserCollection, WorkflowGraphicPackagerFactoryDirective theDirective)
		{
			this.configurationContext = theConfigurationContext;
			this.userCollection = theUserCollection;
			this.directive = theDirective;
		}

		/// <summary>
		/// Builds the lightbox div for one activity from the assignments that GetMarkup grouped
		/// under that activity's name. The first assignment supplies the header: process name, then
		/// the activity's name, description, type, duration and swimlane. Every assignment, the
		/// first included, then adds an assignee profile (only when its actor resolves to a user)
		/// and an assignment section with status, comments and dates. The div id is binding +
		/// "_lightbox_" + the identifier of the activity name, which matches the rel value
		/// GetMarkup puts on that node's placeholder.
		/// </summary>
		private string CreateLightBoxDiv(ArrayList theAssignments, SVDateTime svDT)
		{

			trace_logger.Entering();

			string theResult = "";
			// The div and the outer table are opened in the first pass and stay open through every
			// pass. Each pass writes only complete rows, and the two containers are closed after
			// the loop.
			StringWriter sw = new StringWriter();
			HtmlTextWriter writer = new HtmlTextWriter(sw, "    ");

			int c;
			int i;

			for (i = 0, c = theAssignments.Count; i < c; i++)
			{
				WFAssignment theAssignment = (WFAssignment) theAssignments[i];

				// The header is written once. All assignments in the list share an activity name,
				// so the activity found for the first one stands for the whole list.
				if (i == 0)
				{
					WFProcess theProcess;
					WFActivityDef theActivity;
					string theLightBoxId;
					string theDuration;

					theProcess = theAssignment.getProcess();
					// The activity definition is found through the assignment's internal tag, not
					// through the name used as the grouping key.
					theActivity = theProcess.getDefinition().getActivityDef(theAssignment.getInternalTag());
					theLightBoxId = directive.Binding + "_lightbox_" + SVUtility.GetIdentifier(theActivity.getName());

					writer.AddAttribute(HtmlTextWriterAttribute.Class, "leightbox");
					writer.AddAttribute(HtmlTextWriterAttribute.Id, theLightBoxId);
					writer.RenderBeginTag(HtmlTextWriterTag.Div);

					writer.AddAttribute(HtmlTextWriterAttribute.Border, "0");
					writer.RenderBeginTag(HtmlTextWriterTag.Table);

					writer.RenderBeginTag(HtmlTextWriterTag.Tr);

					writer.AddAttribute(HtmlTextWriterAttribute.Style, "text-align: right");
					writer.AddAttribute(HtmlTextWriterAttribute.Colspan, "2");
					writer.RenderBeginTag(HtmlTextWriterTag.Td);

					// Close control in the top right cell: an anchor with class lbAction and rel
					// deactivate that wraps the close image.
					writer.AddAttribute(HtmlTextWriterAttribute.Href, "#");
					writer.AddAttribute(HtmlTextWriterAttribute.Class, "lbAction");
					writer.AddAttribute("rel", "deactivate");
					writer.RenderBeginTag(HtmlTextWriterTag.A);

					writer.AddAttribute(HtmlTextWriterAttribute.Src, "/_layouts/images/lbclose.gif");
					writer.AddAttribute(HtmlTextWriterAttribute.Border, "0");
					writer.RenderBeginTag(HtmlTextWriterTag.Img);

					// These three calls close img, a and td in that order, and the next one closes
					// the row.
					writer.RenderEndTag();
					writer.RenderEndTag();
					writer.RenderEndTag();

					writer.RenderEndTag();

					writer.RenderBeginTag(HtmlTextWriterTag.Tr);

					writer.AddAttribute(HtmlTextWriterAttribute.Class, "sv-lbTableHeader");
					writer.AddAttribute(HtmlTextWriterAttribute.Colspan, "2");
					writer.RenderBeginTag(HtmlTextWriterTag.Td);
					// Text taken from the process and its definition (names, description,
					// performer) is HTML-encoded. Resource labels and the activity type are
					// written unencoded.
					writer.Write(HttpUtility.HtmlEncode(theProcess.getName()));
					writer.RenderEndTag();
					writer.RenderEndTag();

					writer.RenderBeginTag(HtmlTextWriterTag.Tr);

					// Rows with no content and a fixed height (15, 5 or 2 pixels) act as spacers
					// between sections.
					writer.AddAttribute(HtmlTextWriterAttribute.Height, "15");
					writer.AddAttribute(HtmlTextWriterAttribute.Colspan, "2");
					writer.RenderBeginTag(HtmlTextWriterTag.Td);

					writer.RenderEndTag();
					writer.RenderEndTag();

					writer.RenderBeginTag(HtmlTextWriterTag.Tr);

					writer.AddAttribute(HtmlTextWriterAttribute.Class, "sv-lbSectionHeader");
					writer.AddAttribute(HtmlTextWriterAttribute.Colspan, "2");
					writer.RenderBeginTag(HtmlTextWriterTag.Td);
					writer.Write(rm.GetString("WorkflowGraphicPackagerDefaultImpl.TaskInformation"));
					writer.RenderEndTag();
					writer.RenderEndTag();

					writer.RenderBeginTag(HtmlTextWriterTag.Tr);

					writer.AddAttribute(HtmlTextWriterAttribute.Class, "sv-lbTaskTitle");
					writer.RenderBeginTag(HtmlTextWriterTag.Td);
					writer.Write(rm.GetString("WorkflowGraphicPackagerDefaultImpl.TaskName"));
					writer.RenderEndTag();

					writer.AddAttribute(HtmlTextWriterAttribute.Class, "sv-lbTaskText");
					writer.RenderBeginTag(HtmlTextWriterTag.Td);
					writer.Write(HttpUtility.HtmlEncode(theActivity.getName()));
					writer.RenderEndTag();

					writer.RenderEndTag();

					writer.RenderBeginTag(HtmlTextWriterTag.Tr);

					writer.AddAttribute(HtmlTextWriterAttribute.Class, "sv-lbTaskTitle");
					writer.RenderBeginTag(HtmlTextWriterTag.Td);
					writer.Write(rm.GetString("WorkflowGraphicPackagerDefaultImpl.TaskDescription"));
					writer.RenderEndTag();

					writer.AddAttribute(HtmlTextWriterAttribute.Class, "sv-lbTaskText");
					writer.RenderBeginTag(HtmlTextWriterTag.Td);
					writer.Write(HttpUtility.HtmlEncode(theActivity.getDesc()));
					writer.RenderEndTag();

					writer.RenderEndTag();

					writer.RenderBeginTag(HtmlTextWriterTag.Tr);

					writer.AddAttribute(HtmlTextWriterAttribute.Class, "sv-lbTaskTitle");
					writer.RenderBeginTag(HtmlTextWriterTag.Td);
					writer.Write(rm.GetString("WorkflowGraphicPackagerDefaultImpl.TaskType"));
					writer.RenderEndTag();

					writer.AddAttribute(HtmlTextWriterAttribute.Class, "sv-lbTaskText");
					writer.RenderBeginTag(HtmlTextWriterTag.Td);
					writer.Write(theActivity.getType());
					writer.RenderEndTag();

					writer.RenderEndTag();

					// Start activities get no duration row.
					if (theActivity.getType() != WFActivityType.Start)
					{
						writer.RenderBeginTag(HtmlTextWriterTag.Tr);

						writer.AddAttribute(HtmlTextWriterAttribute.Class, "sv-lbTaskTitle");
						writer.RenderBeginTag(HtmlTextWriterTag.Td);
						writer.Write(rm.GetString("WorkflowGraphicPackagerDefaultImpl.TaskDuration"));
						writer.RenderEndTag();

						writer.AddAttribute(HtmlTextWriterAttribute.Class, "sv-lbTaskText");
						writer.RenderBeginTag(HtmlTextWriterTag.Td);
						theDuration = "";
						// The duration is treated as hours and shown as days, hours or both. 48
						// passes the first test and gives 2 days. For 5, 5 % 24 is 5 and 5 < 24,
						// which gives 5 hours. For 30, both tests fail, so the last branch gives 1
						// day and 6 hours. A duration of 0 passes the first test and shows 0 days.
						if ((theActivity.getDuration() % 24) == 0)
						{
							theDuration = String.Format(rm.GetString("WorkflowGraphicPackagerDefaultImpl.Days"), (theActivity.getDuration() / 24).ToString());
						}
						else if (theActivity.getDuration() < 24)
						{
							theDuration = String.Format(rm.GetString("WorkflowGraphicPackagerDefaultImpl.Hours"), theActivity.getDuration().ToString());
						}
						else
						{
							theDuration = String.Format(rm.GetString("WorkflowGraphicPackagerDefaultImpl.DaysHours"), (theActivity.getDuration() / 24).ToString(), (theActivity.getDuration() % 24).ToString());
						}
						writer.Write(theDuration);
						writer.RenderEndTag();

						writer.RenderEndTag();
					}

					writer.RenderBeginTag(HtmlTextWriterTag.Tr);

					writer.AddAttribute(HtmlTextWriterAttribute.Class, "sv-lbTaskTitle");
					writer.RenderBeginTag(HtmlTextWriterTag.Td);
					writer.Write(rm.GetString("WorkflowGraphicPackagerDefaultImpl.TaskSwimlane"));
					writer.RenderEndTag();

					writer.AddAttribute(HtmlTextWriterAttribute.Class, "sv-lbTaskText");
					writer.RenderBeginTag(HtmlTextWriterTag.Td);
					writer.Write(HttpUtility.HtmlEncode(theActivity.getPerformer()));
					writer.RenderEndTag();

					writer.RenderEndTag();

					writer.RenderBeginTag(HtmlTextWriterTag.Tr);

					writer.AddAttribute(HtmlTextWriterAttribute.Colspan, "2");
					writer.AddAttribute(HtmlTextWriterAttribute.Height, "15");
					writer.RenderBeginTag(HtmlTextWriterTag.Td);

					writer.RenderEndTag();
					writer.RenderEndTag();

					writer.RenderBeginTag(HtmlTextWriterTag.Tr);

					writer.AddAttribute(HtmlTextWriterAttribute.Colspan, "2");
					writer.AddAttribute(HtmlTextWriterAttribute.Height, "5");
					// The dark gray 5-pixel row is the visual divider between the task header and
					// the per-assignment sections that follow.
					writer.AddAttribute(HtmlTextWriterAttribute.Style, "background-color: darkgray");
					writer.RenderBeginTag(HtmlTextWriterTag.Td);

					writer.RenderEndTag();
					writer.RenderEndTag();

					writer.RenderBeginTag(HtmlTextWriterTag.Tr);

					writer.AddAttribute(HtmlTextWriterAttribute.Colspan, "2");
					writer.AddAttribute(HtmlTextWriterAttribute.Height, "2");
					writer.RenderBeginTag(HtmlTextWriterTag.Td);

					writer.RenderEndTag();
					writer.RenderEndTag();

				}

				// The actor is looked up in the user collection by user name. When no user
				// matches, the profile section is left out and only the assignment section follows
				// for this assignment.
				ISVUser theAssigneeUser = (ISVUser) userCollection.GetByUserName(theAssignment.getActor());

				if (theAssigneeUser != null)
				{

					string theAssignedToPhotoUrl = null;

					writer.RenderBeginTag(HtmlTextWriterTag.Tr);

					writer.AddAttribute(HtmlTextWriterAttribute.Class, "sv-lbSectionHeader");
					writer.AddAttribute(HtmlTextWriterAttribute.Colspan, "2");
					writer.RenderBeginTag(HtmlTextWriterTag.Td);
					writer.Write(rm.GetString("WorkflowGraphicPackagerDefaultImpl.AssigneeProfile"));
					writer.RenderEndTag();
					writer.RenderEndTag();

					if (theAssignedToPhotoUrl != null)
					{
						writer.RenderBeginTag(HtmlTextWriterTag.Tr);

						writer.AddAttribute(HtmlTextWriterAttribute.Colspan, "2");
						writer.RenderBeginTag(HtmlTextWriterTag.Td);

						writer.AddAttribute(HtmlTextWriterAttribute.Width, "100%");
						writer.RenderBeginTag(HtmlTextWriterTag.Table);

						writer.RenderBeginTag(HtmlTextWriterTag.Tr);

						writer.AddAttribute(HtmlTextWriterAttribute.Rowspan, "3");
						writer.RenderBeginTag(HtmlTextWriterTag.Td);

						writer.AddAttribute(HtmlTextWriterAttribute.Src, theAssignedToPhotoUrl);
						writer.RenderBeginTag(HtmlTextWriterTag.Img);
						writer.RenderEndTag();

						writer.RenderEndTag();

						writer.AddAttribute(HtmlTextWriterAttribute.Class, "sv-lbProfileTitle");
						writer.RenderBeginTag(HtmlTextWriterTag.Td);
						writer.Write(rm.GetString("WorkflowGraphicPackagerDefaultImpl.AssigneeName"));
						writer.RenderEndTag();

						writer.AddAttribute(HtmlTextWriterAttribute.Class, "sv-lbProfileText");
						writer.RenderBeginTag(HtmlTextWriterTag.Td);
						writer.Write(HttpUtility.HtmlEncode(theAssigneeUser.Name));
						writer.RenderEndTag();
						writer.RenderEndTag();

						writer.RenderBeginTag(HtmlTextWriterTag.Tr);

						writer.AddAttribute(HtmlTextWriterAttribute.Class, "sv-lbProfileTitle");
						writer.RenderBeginTag(HtmlTextWriterTag.Td);
						writer.Write(rm.GetString("WorkflowGraphicPackagerDefaultImpl.AssigneeEmail"));
						writer.RenderEndTag();

						writer.AddAttribute(HtmlTextWriterAttribute.Class, "sv-lbProfileText");
						writer.RenderBeginTag(HtmlTextWriterTag.Td);
						writer.Write(HttpUtility.HtmlEncode(theAssigneeUser.Email));
						writer.RenderEndTag();
						writer.RenderEndTag();

						writer.RenderBeginTag(HtmlTextWriterTag.Tr);

						writer.AddAttribute(HtmlTextWriterAttribute.Class, "sv-lbProfileTitle");
						writer.RenderBeginTag(HtmlTextWriterTag.Td);
						writer.Write(rm.GetString("WorkflowGraphicPackagerDefaultImpl.AssigneeSipAddress"));
						writer.RenderEndTag();

						writer.AddAttribute(HtmlTextWriterAttribute.Class, "sv-lbProfileText");
						writer.RenderBeginTag(HtmlTextWriterTag.Td);
						writer.Write("");
						writer.RenderEndTag();
						writer.RenderEndTag();

						writer.RenderEndTag();

						writer.RenderEndTag();

						writer.RenderEndTag();
					}
					else
					{
						// Each profile field is a label cell and a value cell in a row of its own;
						// the user's name and email are HTML-encoded before they are written.
						writer.RenderBeginTag(HtmlTextWriterTag.Tr);

						writer.AddAttribute(HtmlTextWriterAttribute.Class, "sv-lbProfileTitle");
						writer.RenderBeginTag(HtmlTextWriterTag.Td);
						writer.Write(rm.GetString("WorkflowGraphicPackagerDefaultImpl.AssigneeName"));
						writer.RenderEndTag();

						writer.AddAttribute(HtmlTextWriterAttribute.Class, "sv-lbProfileText");
						writer.RenderBeginTag(HtmlTextWriterTag.Td);
						writer.Write(HttpUtility.HtmlEncode(theAssigneeUser.Name));
						writer.RenderEndTag();
						writer.RenderEndTag();

						writer.RenderBeginTag(HtmlTextWriterTag.Tr);

						writer.AddAttribute(HtmlTextWriterAttribute.Class, "sv-lbProfileTitle");
						writer.RenderBeginTag(HtmlTextWriterTag.Td);
						writer.Write(rm.GetString("WorkflowGraphicPackagerDefaultImpl.AssigneeEmail"));
						writer.RenderEndTag();

						writer.AddAttribute(HtmlTextWriterAttribute.Class, "sv-lbProfileText");
						writer.RenderBeginTag(HtmlTextWriterTag.Td);
						writer.Write(HttpUtility.HtmlEncode(theAssigneeUser.Email));
						writer.RenderEndTag();
						writer.RenderEndTag();

						writer.RenderBeginTag(HtmlTextWriterTag.Tr);

						writer.AddAttribute(HtmlTextWriterAttribute.Class, "sv-lbProfileTitle");
						writer.RenderBeginTag(HtmlTextWriterTag.Td);
						writer.Write(rm.GetString("WorkflowGraphicPackagerDefaultImpl.AssigneeSipAddress"));
						writer.RenderEndTag();

						writer.AddAttribute(HtmlTextWriterAttribute.Class, "sv-lbProfileText");
						writer.RenderBeginTag(HtmlTextWriterTag.Td);
						writer.Write("");
						writer.RenderEndTag();
						writer.RenderEndTag();
					}

				}

				// From here on, every assignment gets its own section, whether or not its actor
				// was found.
				writer.RenderBeginTag(HtmlTextWriterTag.Tr);

				writer.AddAttribute(HtmlTextWriterAttribute.Colspan, "2");
				writer.AddAttribute(HtmlTextWriterAttribute.Height, "2");
				writer.RenderBeginTag(HtmlTextWriterTag.Td);
				writer.RenderEndTag();

				writer.RenderEndTag();

				writer.RenderBeginTag(HtmlTextWriterTag.Tr);

				writer.AddAttribute(HtmlTextWriterAttribute.Class, "sv-lbSectionHeader");
				writer.AddAttribute(HtmlTextWriterAttribute.Colspan, "2");
				writer.RenderBeginTag(HtmlTextWriterTag.Td);
				writer.Write(rm.GetString("WorkflowGraphicPackagerDefaultImpl.AssignmentInformation"));
				writer.RenderEndTag();
				writer.RenderEndTag();

				writer.RenderBeginTag(HtmlTextWriterTag.Tr);

				writer.AddAttribute(HtmlTextWriterAttribute.Class, "sv-lbAssignmentTitle");
				writer.RenderBeginTag(HtmlTextWriterTag.Td);
				writer.Write(rm.GetString("WorkflowGraphicPackagerDefaultImpl.AssignmentStatus"));
				writer.RenderEndTag();

				writer.AddAttribute(HtmlTextWriterAttribute.Class, "sv-lbAssignmentText");
				writer.RenderBeginTag(HtmlTextWriterTag.Td);
				writer.Write(theAssignment.getStatusText());
				writer.RenderEndTag();
				writer.RenderEndTag();

				writer.RenderBeginTag(HtmlTextWriterTag.Tr);

				writer.AddAttribute(HtmlTextWriterAttribute.Class, "sv-lbAssignmentTitle");
				writer.RenderBeginTag(HtmlTextWriterTag.Td);
				writer.Write(rm.GetString("WorkflowGraphicPackagerDefaultImpl.AssignmentComments"));
				writer.RenderEndTag();

				writer.AddAttribute(HtmlTextWriterAttribute.Class, "sv-lbAssignmentText");
				writer.RenderBeginTag(HtmlTextWriterTag.Td);
				// A null or empty note renders as &nbsp;, so the cell still has content and keeps
				// its height.
				if (theAssignment.getNote() != null && theAssignment.getNote().Length > 0)
				{
					writer.Write(HttpUtility.HtmlEncode(theAssignment.getNote()));
				}
				else
				{
					writer.Write("&nbsp;");
				}
				writer.RenderEndTag();
				writer.RenderEndTag();

				writer.RenderBeginTag(HtmlTextWriterTag.Tr);

				writer.AddAttribute(HtmlTextWriterAttribute.Class, "sv-lbAssignmentTitle");
				writer.RenderBeginTag(HtmlTextWriterTag.Td);
				writer.Write(rm.GetString("WorkflowGraphicPackagerDefaultImpl.AssignmentAssignedDate"));
				writer.RenderEndTag();

				writer.AddAttribute(HtmlTextWriterAttribute.Class, "sv-lbAssignmentText");
				writer.RenderBeginTag(HtmlTextWriterTag.Td);
				// Dates are localized through the SVDateTime passed in (GetMarkup passes the
				// process's svDT). The second argument is the text shown for a missing date, here
				// a non-breaking space. Due and review dates use the three-argument overload.
				string theAssignmentAssignedDate = svDT.GetLocalizedTime(theAssignment.getAssignedDate(), "&nbsp;");
				writer.Write(theAssignmentAssignedDate);
				writer.RenderEndTag();
				writer.RenderEndTag();

				writer.RenderBeginTag(HtmlTextWriterTag.Tr);

				writer.AddAttribute(HtmlTextWriterAttribute.Class, "sv-lbAssignmentTitle");
				writer.RenderBeginTag(HtmlTextWriterTag.Td);
				writer.Write(rm.GetString("WorkflowGraphicPackagerDefaultImpl.AssignmentDueDate"));
				writer.RenderEndTag();

				writer.AddAttribute(HtmlTextWriterAttribute.Class, "sv-lbAssignmentText");
				writer.RenderBeginTag(HtmlTextWriterTag.Td);
				string theAssignmentDueDate = svDT.GetLocalizedTime(theAssignment.getDueDate(), "&nbsp;", "");
				writer.Write(theAssignmentDueDate);
				writer.RenderEndTag();
				writer.RenderEndTag();

				writer.RenderBeginTag(HtmlTextWriterTag.Tr);

				writer.AddAttribute(HtmlTextWriterAttribute.Class, "sv-lbAssignmentTitle");
				writer.RenderBeginTag(HtmlTextWriterTag.Td);
				writer.Write(rm.GetString("WorkflowGraphicPackagerDefaultImpl.AssignmentReviewDate"));
				writer.RenderEndTag();

				writer.AddAttribute(HtmlTextWriterAttribute.Class, "sv-lbAssignmentText");
				writer.RenderBeginTag(HtmlTextWriterTag.Td);
				string theAssignmentReviewDate = svDT.GetLocalizedTime(theAssignment.getReviewDate(), "&nbsp;", "");
				writer.Write(theAssignmentReviewDate);
				writer.RenderEndTag();
				writer.RenderEndTag();

				writer.RenderBeginTag(HtmlTextWriterTag.Tr);

				writer.AddAttribute(HtmlTextWriterAttribute.Class, "sv-lbAssignmentTitle");
				writer.RenderBeginTag(HtmlTextWriterTag.Td);
				writer.Write(rm.GetString("WorkflowGraphicPackagerDefaultImpl.AssignmentCompletionDate"));
				writer.RenderEndTag();

				writer.AddAttribute(HtmlTextWriterAttribute.Class, "sv-lbAssignmentText");
				writer.RenderBeginTag(HtmlTextWriterTag.Td);
				string theAssignmentCompletionDate = svDT.GetLocalizedTime(theAssignment.getCompletedDate(), "&nbsp;");
				writer.Write(theAssignmentCompletionDate);
				writer.RenderEndTag();
				writer.RenderEndTag();
			}

			// Closing tags are written only when the loop ran, because only its first pass opens
			// the div and table. With an empty list nothing was opened, the writer is never read,
			// and the method returns "".
			if (theAssignments.Count > 0)
			{
				writer.RenderEndTag(); // table
				writer.RenderEndTag(); // div
				writer.Close();
				theResult = sw.ToString();
			}

			trace_logger.Exiting();

			return theResult;
		}

		
		/// <summary>
		/// Returns a pair: the inline markup and a separate script string. With a non-null process,
		/// it builds a cache path from a fresh GUID. When the definition also has a graphic
		/// package, it writes images, CSS and markup.html under that path and builds the inline
		/// markup. With a null process or an empty package, the inline markup stays "".
		/// Independently of that, when the directive's graphic type is not NoGraphic, the inline
		/// markup is replaced by a launcher link and the second result carries a script block.
		/// </summary>
		public WorkflowGraphicPackagerResults GetMarkup(WFContext theContext, WFProcess theProcess) 
		{

			trace_logger.Entering();

			WorkflowGraphicPackagerResults theResults = null;

			string theMarkup = "";
			string theLighboxMarkup = "";
			string theCachePath = "";

			// This one GUID names the cache directory, forms the browser path to the CSS files and
			// is passed to the launcher link, which ties the three together for this call.
			string theMarkupGuid = System.Guid.NewGuid().ToString();

			if (theProcess != null)
			{

				logger.Info("Process is non-null.");
			
				IConfigurationFactory factory = (IConfigurationFactory) InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));

				SVConfigurationContext theTempConfigurationContext = this.configurationContext;
			
				IConfiguration theConfiguration = factory.GetConfiguration(theTempConfigurationContext);

				// Need cache path now so that ASPX package generator will write to that directory
				theCachePath = theConfiguration.GetValue("PublicTempDirectory", @"\Inetpub\wwwroot\wss\VirtualDirectories\80\zentevex");
				// The cache path is the configured PublicTempDirectory (with a default under the
				// IIS virtual directory), then images, then the GUID. The trailing backslash lets
				// later code append file names by plain concatenation, as in theCachePath +
				// theNewFilename. The directory itself is created only later, inside the
				// impersonation block.
				theCachePath = Path.Combine(theCachePath, "images");
				theCachePath = Path.Combine(theCachePath, theMarkupGuid);
				theCachePath = theCachePath + "\\";

				// Actually get the markup and create the image files
				WFProcessDef proc = theProcess.getDefinition();
				// A null or empty package skips all image, CSS and markup work. The cache path
				// above is still set and reaches the launcher script.
				string theGraphicPackageXML = proc.getWorkflowGraphicPackage(theContext);
				if (theGraphicPackageXML != null && theGraphicPackageXML.Length > 0)
				{

					object[] theAssignments = null;

					// History is fetched only when one of the three features that need it is on.
					// Otherwise theAssignments stays null, and every later loop over it sits
					// behind the same flags.
					if (directive.HighlightActiveTask || directive.ShowHistoryInTooltips || directive.ShowHistoryInLightBox)
					{
						theAssignments = theProcess.getAssignmentsHistory(true);
					}

					WorkflowGraphicPackagerDirective theGraphicDirective = null;

					if (directive.HighlightActiveTask)
					{
						logger.Info("Active tasks will be highlighted.");

						// Collects the activity names of Active assignments, each resolved through
						// its internal tag. A name repeats when several active assignments share
						// an activity. The resulting string array seeds the graphic directive.
						ArrayList theActiveNames = new ArrayList();

						foreach (WFAssignment theCurrentAssignment in theAssignments)
						{
							if (theCurrentAssignment.getStatus() == WFAssignmentState.Active)
							{
								logger.Info("Found an active assignment.");

								WFActivityDef theActivityDef;
								theActivityDef = theProcess.getDefinition().getActivityDef(theCurrentAssignment.getInternalTag());
								theActiveNames.Add(theActivityDef.getName());

								if (logger.IsDebugEnabled)
								{
								logger.Debug("Task Name: {0}", theActivityDef.getName());
								}
							}
						}

						theGraphicDirective = new WorkflowGraphicPackagerDirective((string[]) theActiveNames.ToArray(typeof(string)));

					}

					// A requested size of 0 by 0 means no request. If either dimension is set, the
					// size goes onto the directive created for highlighting, or into a new
					// size-only directive. With neither highlighting nor a size,
					// theGraphicDirective is still null when it reaches GetImage.
					if (directive.RequestedSize.Width != 0 || directive.RequestedSize.Height != 0)
					{

						if (theGraphicDirective != null)
						{
							theGraphicDirective.RequestedSize = directive.RequestedSize;
						}
						else
						{
							theGraphicDirective = new WorkflowGraphicPackagerDirective(directive.RequestedSize);
						}

					}

					// Server-relative URL of the temp directory, "/zentevex" by default. It is
					// used to build browser paths under images/<guid>/css, so it has to map to the
					// same folder as PublicTempDirectory for the generated links to resolve.
					string theServerRelativeUrl = theConfiguration.GetValue("TempDirectoryServerRelativeUrl", "/zentevex");

					WGWorkflow workflow = (WGWorkflow) SVUtility.Deserialize(typeof(WGWorkflow), theGraphicPackageXML);
				
					if (logger.IsDebugEnabled)
					{
						logger.Debug("Graphic Package: {0}", theGraphicPackageXML);
					};

					// The node tables are keyed by activity name and the swimlane table by
					// swimlane name. The lightbox table first holds ArrayLists of assignments and
					// is later replaced by a table holding the rendered div strings.
					System.Collections.Hashtable theNodesTooltipHashtable = new System.Collections.Hashtable();
					System.Collections.Hashtable theSwimlanesTooltipHashtable = new System.Collections.Hashtable();
					System.Collections.Hashtable theNodesLightBoxHashtable = new System.Collections.Hashtable();

					if (directive.ShowHistoryInTooltips || directive.ShowHistoryInLightBox)
					{

						logger.Info("Show History in Tooltips or Show History in Light Box is set.");

						// Create a Tooltip display for each node
				
						logger.Info("About to process the assignments.");

						string theTooltipTemplate = rm.GetString("WorkflowGraphicPackagerDefaultImpl.Tooltip");
						string theStartNodeTooltipTemplate = rm.GetString("WorkflowGraphicPackagerDefaultImpl.StartNodeTooltip");

						foreach (WFAssignment theAssignment in theAssignments)
						{			
							WFActivityDef theActivityDef = theProcess.getDefinition().getActivityDef(theAssignment.getInternalTag());
						
							// Only these four statuses add history. Active assignments, which
							// drive highlighting above, and any other status are skipped here.
							if (theAssignment.getStatus() == WFAssignmentState.Completed
							||  theAssignment.getStatus() == WFAssignmentState.Assigned
							||  theAssignment.getStatus() == WFAssignmentState.Approved
							||  theAssignment.getStatus() == WFAssignmentState.Rejected)
							{
								if (directive.ShowHistoryInTooltips)
								{
									// Tooltip text builds up per activity name. The first
									// assignment starts it, and later ones are appended after an
									// <hr> separator. An activity with a Completed assignment A
									// and then a Rejected assignment B ends up as A<hr>B, in
									// history order.
									string theExistingMarkup = (string) theNodesTooltipHashtable[theActivityDef.getName()];

									if (theExistingMarkup == null)
									{
										theExistingMarkup = "";
									}

									if (theExistingMarkup.Length > 0)
									{
										theExistingMarkup =  theExistingMarkup + "<hr>";
									}

									// Spaces become &nbsp; so a date does not wrap inside the
									// tooltip. A missing assigned date falls back to &nbsp;, while
									// missing due and completed dates become "".
									string theFormattedAssignmentDateString = theAssignment.svDT.GetLocalizedTime(theAssignment.getAssignedDate(), "&nbsp;", "").Replace(" ", "&nbsp;");
									string theFormattedDueDateString = theAssignment.svDT.GetLocalizedTime(theAssignment.getDueDate(), "").Replace(" ", "&nbsp;");
									string theFormattedCompletedDateString = theAssignment.svDT.GetLocalizedTime(theAssignment.getCompletedDate(), "").Replace(" ", "&nbsp;");

									string theMarkupToAppend = null;

									// Start nodes use a three-argument template (actor, assigned
									// date, note), and all other nodes use five arguments. Actor
									// and note are HTML-encoded, while the dates arrive already
									// formatted.
									if (theActivityDef.getType() == WFActivityType.Start)
									{
										theMarkupToAppend = String.Format(theStartNodeTooltipTemplate, HttpUtility.HtmlEncode(theAssignment.getActor()),
										theFormattedAssignmentDateString, HttpUtility.HtmlEncode(theAssignment.getNote()));
									}
									else
									{
										theMarkupToAppend = String.Format(theTooltipTemplate, HttpUtility.HtmlEncode(theAssignment.getActor()),
										theFormattedAssignmentDateString, theFormattedDueDateString, theFormattedCompletedDateString, HttpUtility.HtmlEncode(theAssignment.getNote()));
									}

									theExistingMarkup = theExistingMarkup + theMarkupToAppend;

									theNodesTooltipHashtable[theActivityDef.getName()] = theExistingMarkup;
								}

								if (directive.ShowHistoryInLightBox)
								{
									// A list is created the first time an activity name appears
									// and is stored before anything is added. Later assignments
									// with that name therefore land in the same list.
									ArrayList theAssignmentAggregateList = (ArrayList) theNodesLightBoxHashtable[theActivityDef.getName()];

									if (theAssignmentAggregateList == null)
									{
										theAssignmentAggregateList = new ArrayList();
										theNodesLightBoxHashtable[theActivityDef.getName()] = theAssignmentAggregateList;
									}

									theAssignmentAggregateList.Add(theAssignment);
								}

							}
						}

						// Create a tooltip for each swimlane
				
						if (directive.ShowHistoryInTooltips)
						{

							// Swimlane tooltips need both the tooltip flag and a non-null
							// Swimlanes array. They are keyed by swimlane name, so a repeated name
							// overwrites the earlier entry.
							if (workflow.Swimlanes != null)
							{

								logger.Info("Show History in Tooltips is set.");

								logger.Info("About to process the swimlanes.");
					
								string theSwimlaneTooltipTemplate = rm.GetString("WorkflowGraphicPackagerDefaultImpl.SwimlaneTooltip");
							
								int i, c;
								for (i = 0, c = workflow.Swimlanes.Length; i < c; i++)
								{
									WGSwimlane theSwimlane = workflow.Swimlanes[i];
							
									string theTooltipString = String.Format(theSwimlaneTooltipTemplate, HttpUtility.HtmlEncode(theSwimlane.Name), HttpUtility.HtmlEncode(theSwimlane.Description));
								
									theSwimlanesTooltipHashtable[theSwimlane.Name] = theTooltipString;
								}

								logger.Info("Processed the swimlanes.");
							}

						}

						if (directive.ShowHistoryInLightBox)
						{
							// Rendered strings go into a separate table, because writing to a
							// Hashtable while its Keys are being enumerated invalidates the
							// enumerator.
							Hashtable theTempLightBoxMarkupHashtable = new Hashtable();
							foreach (string theCurrentKey in theNodesLightBoxHashtable.Keys)
							{
								ArrayList theAssignmentAggregateList = (ArrayList) theNodesLightBoxHashtable[theCurrentKey];
												
								theTempLightBoxMarkupHashtable[theCurrentKey] = CreateLightBoxDiv(theAssignmentAggregateList, theProcess.svDT);
							}
							theNodesLightBoxHashtable = theTempLightBoxMarkupHashtable;
						}

						logger.Info("Processed the assignments.");
						if (logger.IsDebugEnabled)
						{
							logger.Debug("Node Info Hashtable: {0}", LogUtility.GetString(theNodesTooltipHashtable));
						};
					
						if (directive.ShowHistoryInTooltips)
						{

							logger.Info("About to process the swimlane tooltips.");

							logger.Info("Processed the swimlane tooltips.");

						}
					}

					// All directory and file writes run inside the impersonation scope from
					// GetSharePointImpersonator. The using block disposes it at the end, also when
					// an exception is thrown.
					using (IDisposable theImpersonator = SVUtility.GetSharePointImpersonator())
					{

						if (!Directory.Exists(theCachePath))
						{
							Directory.CreateDirectory(theCachePath);
						}

						// Create a CSS folder the resulting HTML/CSS will reference
						string thePrecreatedCssPath = Path.Combine(theCachePath, "css");
						// The css subfolder has to exist before the per-graph CSS files are
						// written into it below.
						if (!Directory.Exists(thePrecreatedCssPath))
						{
							Directory.CreateDirectory(thePrecreatedCssPath);
						}

						// This is the URL where the CSS needs to reference images
						string theImageUrl = theServerRelativeUrl + "/images/" + theMarkupGuid + "/css";

						// The container id is shared by the container div and the CSS_TEMPLATE
						// rule. The binding suffix keeps several graphics on one page apart.
						string theContainerDivId = "svworkflowgraphiccontainer_" + directive.Binding;

						StringWriter theMarkupWriter = new StringWriter();
						HtmlTextWriter writer = new HtmlTextWriter(theMarkupWriter, "    ");

						// Create list of nodes that have a graph of their own
						ArrayList theDescendantNodes = new ArrayList();
						// A node counts as a descendant when some graph carries its name. Nodes
						// from every graph are scanned, and each match later becomes a click
						// target that switches to that graph.
						for (int i = 0; i < workflow.Graphs.Length; i++)        
						{                    
							foreach (WGNode node in workflow.Graphs[i].Nodes)            
							{                
								if (workflow.GetGraph(node.Name) != null)                
								{                    
									theDescendantNodes.Add(node);                
								}            
							}        
						} 

						// For each graph, determine the scaling factor
					
						ArrayList theCssFilenameList = new ArrayList();

						// Each graph index i yields one PNG and one CSS file named <i>.css. That
						// is how tab j and the descendant-node clicks find their stylesheet by
						// index alone.
						for (int i = 0; i < workflow.Graphs.Length; i++)
						{
							Size theActualSize;
							SizeF theScaleFactor;

							#region Determine scaling factor

							// GetImage returns the PNG bytes for graph i. It also reports the
							// rendered pixel size, which sizes the container rule, and the scale
							// factors, which convert node and swimlane coordinates below.
							byte[] theImageBuffer = GetImage(theGraphicDirective, workflow, i, out theActualSize, out theScaleFactor);

							#endregion

							#region Write Image file

							// The image filename needs to be a GUID so to avoid a browser from loading an incorrect image out of its cache
							Guid theNewName = System.Guid.NewGuid();
							string theNewFilename = theNewName.ToString() + ".png";

							#endregion

							#region Create and Write CSS file

							// Create CSS for graphic
							string theCssStyles = CSS_TEMPLATE;
							theCssStyles = String.Format(theCssStyles, theContainerDivId, theActualSize.Width.ToString(), theActualSize.Height.ToString(), theNewFilename);

							if (directive.ShowHistoryInLightBox)
							{
								theCssStyles += LIGHTBOX_CSS_TEMPLATE;
							}

							// Create CSS for all nodes
					
							foreach (WGNode node in workflow.Graphs[i].Nodes)            
							{
								string template = NODE_CSS_TEMPLATE;
								// Node geometry is scaled into image pixels and truncated by the
								// int cast. With a width scale of 0.5, a node at Left 101 and
								// Width 80 gets margin-left 50px and width 40px. The id, binding +
								// "_" + the identifier of the node name, matches the placeholder
								// divs rendered in the first pass.
								string theIndvidualNodeCssStyle = String.Format(template, directive.Binding + "_" + SVUtility.GetIdentifier(node.Name), (int) (node.Width * theScaleFactor.Width), (int) (node.Height * theScaleFactor.Height), (int) (node.Left * theScaleFactor.Width), (int) (node.Top * theScaleFactor.Height));
								theCssStyles += theIndvidualNodeCssStyle;
							}

							// Write CSS for all swimlanes

							WGSwimlane[] theSwimlanes = workflow.Swimlanes;
						
							if (theSwimlanes != null)
							{
						
								for (int s = 0; s < theSwimlanes.Length; s++)
								{

									WGSwimlane currentSwimlane = theSwimlanes[s];

									string theSwimlaneIdentifier = SVUtility.GetIdentifier(directive.Binding + "_swimlane_" + currentSwimlane.Name);

									string template = NODE_CSS_TEMPLATE;
									// Swimlane blocks are pinned to the left edge with margin 0
									// and a fixed width of 40 scaled units, which is 20px at a 0.5
									// width scale. Their height and top margin follow the
									// swimlane's scaled geometry.
									string theIndividualSwimlaneCssStyle = String.Format(template, theSwimlaneIdentifier, ((int)(40 * theScaleFactor.Width)).ToString(), (int) (currentSwimlane.Height * theScaleFactor.Height), "0", (int) (currentSwimlane.Top * theScaleFactor.Height));

									theCssStyles += theIndividualSwimlaneCssStyle;
								
								}
						
							}

							// The CSS goes to css\<i>.css. Its url(../name) then resolves to the
							// PNG written into the cache directory one level up.
							SVUtility.WriteFile(thePrecreatedCssPath + "\\" + i.ToString() + ".css", theCssStyles);

							// Write PNG file
							string theImageFilename = theCachePath + theNewFilename;
							SVUtility.WriteFileBinary(theImageFilename, theImageBuffer);

							#region Remember CSS filename

							theCssFilenameList.Add(theMarkupGuid + "/" + theNewFilename);

							#endregion

							#endregion

							#region HTML

							// Placeholders are rendered only in the first pass. Each graph's CSS
							// positions the same ids differently, so loading another stylesheet
							// moves them without any new markup.
							if (i == 0)
							{

								#region adding the node placeholders

								writer.AddAttribute(HtmlTextWriterAttribute.Id, theContainerDivId);
								writer.RenderBeginTag(HtmlTextWriterTag.Div);

									writer.AddAttribute(HtmlTextWriterAttribute.Style, "visibility: hidden;");
									writer.RenderBeginTag(HtmlTextWriterTag.Span); 
									writer.RenderEndTag();

									// The union of tooltip and lightbox names. Copying the tooltip
									// table and then adding the lightbox names removes duplicates
									// for names present in both, and only the keys are read
									// afterwards. Hashtable enumeration order is undefined, so
									// placeholder order can vary.
									Hashtable theNodeKeys = new Hashtable(theNodesTooltipHashtable);
									foreach (string theLightBoxKey in theNodesLightBoxHashtable.Keys)
									{
										theNodeKeys[theLightBoxKey] = null;
									}

									if (theNodeKeys.Count > 0)
									{
										foreach (string theCurrentKey in theNodeKeys.Keys)
										{
									
											writer.AddAttribute(HtmlTextWriterAttribute.Id, directive.Binding + "_" + SVUtility.GetIdentifier(theCurrentKey));

											// Hover handlers go only on names that have tooltip
											// text. The element id passed to SVFormShowTooltip
											// uses the same MakeIdentifier form as the hidden
											// inputs written further down.
											if (theNodesTooltipHashtable.ContainsKey(theCurrentKey))
											{
												writer.AddAttribute("onmouseover", "SVFormShowTooltip(event, '" + SVUtility.MakeIdentifier("svtooltipspan_" + theCurrentKey + "_" + directive.Binding) + "')");
												writer.AddAttribute("onmouseout", "SVFormHideTooltip()");
											}

											// With lightboxes on, every placeholder gets class
											// lbOn and a rel naming its lightbox id, including
											// names that have only tooltip history.
											if (directive.ShowHistoryInLightBox)
											{
												string theLightBoxId = directive.Binding + "_lightbox_" + SVUtility.GetIdentifier(theCurrentKey);

												writer.AddAttribute("rel", theLightBoxId);
												writer.AddAttribute(HtmlTextWriterAttribute.Class, "lbOn");

												writer.RenderBeginTag(HtmlTextWriterTag.Div); 
												writer.RenderEndTag();
											}
											else
											{

												writer.RenderBeginTag(HtmlTextWriterTag.Div); 
												writer.RenderEndTag();

											}
										}
									}

									if (theSwimlanesTooltipHashtable.Count > 0)
									{
										foreach (string theCurrentKey in theSwimlanesTooltipHashtable.Keys)
										{
											// Swimlane placeholder ids go through MakeIdentifier.
											// The tooltip id passed on hover matches the hidden
											// input written for the same swimlane name below.
											writer.AddAttribute(HtmlTextWriterAttribute.Id, SVUtility.MakeIdentifier(directive.Binding + "_swimlane_" + theCurrentKey));

											writer.AddAttribute("onmouseover", "SVFormShowTooltip(event, '" + SVUtility.MakeIdentifier("svtooltipspan_swimlane_" + theCurrentKey + "_" + directive.Binding) + "')");
											writer.AddAttribute("onmouseout", "SVFormHideTooltip()");
									
											writer.RenderBeginTag(HtmlTextWriterTag.Div); 
											writer.RenderEndTag();
										}
									}

									if (theDescendantNodes.Count > 0)
									{
										// Each descendant node gets a click handler that loads
										// that graph's CSS URL and index, the same call the tabs
										// make. An index of -1 means no graph was found, and the
										// node is skipped.
										for (int j = 0, n = theDescendantNodes.Count; j < n; j++)
										{
											WGNode theNode = (WGNode) theDescendantNodes[j];
											int theIndex = workflow.GetGraphIndex(theNode.Name);
									
											if (theIndex != -1)
											{
												writer.AddAttribute(HtmlTextWriterAttribute.Id, directive.Binding + "_" + SVUtility.GetIdentifier(theNode.Name));
												writer.AddAttribute(HtmlTextWriterAttribute.Onclick, "javascript:SVFormOnChangeWorkflowImage(this, '" + directive.Binding + "', '" + theImageUrl + "/" + theIndex.ToString() + ".css', " + theIndex.ToString() + "); return false;");
												writer.RenderBeginTag(HtmlTextWriterTag.Div); 
												writer.RenderEndTag();
											}
										}
									}

								writer.RenderEndTag();
							
								#endregion

							}

							#endregion
						}

						#region table holding the tabs and graphic 

						// Single-cell layout table that holds the tab strip.
						writer.AddAttribute(HtmlTextWriterAttribute.Border, "0");
						writer.AddAttribute(HtmlTextWriterAttribute.Width, "100%");
						writer.AddAttribute(HtmlTextWriterAttribute.Height, "100%");
						writer.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");
						writer.AddAttribute(HtmlTextWriterAttribute.Cellpadding, "0");
						writer.RenderBeginTag(HtmlTextWriterTag.Table);
						writer.AddAttribute(HtmlTextWriterAttribute.Valign, "top");
						writer.AddAttribute(HtmlTextWriterAttribute.Align, "left");
						writer.RenderBeginTag(HtmlTextWriterTag.Tr);
						writer.RenderBeginTag(HtmlTextWriterTag.Td);

						#region tabs for switching between graphs

						writer.AddAttribute(HtmlTextWriterAttribute.Class, "sv-workflowGraphicTab");
						writer.RenderBeginTag(HtmlTextWriterTag.Div);
						writer.RenderBeginTag(HtmlTextWriterTag.Ul);

							// One tab per graph, labelled with the HTML-encoded graph name and
							// given the id svanchor_<binding>_<j>. Only tab 0 starts with the
							// selected class, matching the 0.css linked below.
							for (int j = 0, c = workflow.Graphs.Length; j < c; j++)
							{

								writer.RenderBeginTag(HtmlTextWriterTag.Li);

								writer.AddAttribute(HtmlTextWriterAttribute.Href, "javascript:void(0)");
								writer.AddAttribute(HtmlTextWriterAttribute.Id, "svanchor_" + directive.Binding + "_" + j.ToString());
								writer.AddAttribute(HtmlTextWriterAttribute.Onclick,
									"javascript:SVFormOnChangeWorkflowImage(this, '" + directive.Binding + "', '" + theImageUrl + "/" + j.ToString() + ".css', " + j.ToString() + "); return false;");
								if (j == 0)
								{
									writer.AddAttribute(HtmlTextWriterAttribute.Class, "sv-workflowGraphicTabSelected");
								}
								else
								{
									writer.AddAttribute(HtmlTextWriterAttribute.Class, "sv-workflowGraphicTabUnselected");
								}
								writer.RenderBeginTag(HtmlTextWriterTag.A);
								writer.Write(HttpUtility.HtmlEncode(workflow.Graphs[j].Name));
								writer.RenderEndTag();

								writer.RenderEndTag();

							}

						writer.RenderEndTag();
						writer.RenderEndTag();

						#endregion

						// These close the td, tr and table, in that order.
						writer.RenderEndTag();
						writer.RenderEndTag();
						writer.RenderEndTag();

						#endregion

						#region import all necessary css files as pre-created

						// Only 0.css is linked at first. The id svcss_<binding> gives each graphic
						// instance its own stylesheet link.
						writer.AddAttribute(HtmlTextWriterAttribute.Id, "svcss_" + directive.Binding);
						writer.AddAttribute(HtmlTextWriterAttribute.Href, theImageUrl + "/0.css");
						writer.AddAttribute("rel", "stylesheet");
						writer.AddAttribute(HtmlTextWriterAttribute.Type, "text/css");
						writer.RenderBeginTag(HtmlTextWriterTag.Link);
						writer.RenderEndTag();

						#endregion
					
						#region hidden tooltip strings

						// Tooltip text travels in hidden inputs, one per name, whose ids match the
						// ones passed to SVFormShowTooltip.
						if (theNodesTooltipHashtable.Count > 0)
						{
							foreach (string theCurrentKey in theNodesTooltipHashtable.Keys)
							{
								writer.AddAttribute(HtmlTextWriterAttribute.Id, SVUtility.MakeIdentifier("svtooltipspan_" + theCurrentKey + "_" + directive.Binding));
								writer.AddAttribute(HtmlTextWriterAttribute.Type, "hidden");
								writer.AddAttribute(HtmlTextWriterAttribute.Value, (string) theNodesTooltipHashtable[theCurrentKey]);
								writer.RenderBeginTag(HtmlTextWriterTag.Input);
								writer.RenderEndTag();
							}
						}

						if (theSwimlanesTooltipHashtable.Count > 0)
						{
							foreach (string theCurrentKey in theSwimlanesTooltipHashtable.Keys)
							{
								writer.AddAttribute(HtmlTextWriterAttribute.Id, SVUtility.MakeIdentifier("svtooltipspan_swimlane_" + theCurrentKey + "_" + directive.Binding));
								writer.AddAttribute(HtmlTextWriterAttribute.Type, "hidden");
								writer.AddAttribute(HtmlTextWriterAttribute.Value, (string) theSwimlanesTooltipHashtable[theCurrentKey]);
								writer.RenderBeginTag(HtmlTextWriterTag.Input);
								writer.RenderEndTag();
							}
						}

						#endregion

						#region lightbox markup

						// Each lightbox div is already a complete HTML string, so it is written
						// raw after everything else. An activity whose list rendered to "" adds
						// nothing.
						foreach (string theCurrentKey in theNodesLightBoxHashtable.Keys)
						{
							writer.Write((string) theNodesLightBoxHashtable[theCurrentKey]);
						}

						#endregion

						// The writer is closed before the underlying StringWriter is read, so all
						// buffered output is included.
						writer.Close();
						theMarkup = theMarkupWriter.ToString();

						#region Write container markup file
						// The whole block is wrapped in a span and also saved as markup.html in
						// the cache directory.
						if (theMarkup != null && theMarkup.Length > 0)
						{
							theMarkup = "<span>" + theMarkup + "</span>";
							SVUtility.WriteFile(theCachePath + "\\markup.html", theMarkup);
						};
						#endregion
					}

					// Cleanup runs on a thread pool thread and may still be running after this
					// method returns. CacheDirectoryInfo carries two GUIDs parsed from the
					// definition's context strings, plus this call's cache path. The Guid
					// constructor throws FormatException on this thread if either string is not in
					// GUID format.
					System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(CleanupTemporaryDirectories),
						new CacheDirectoryInfo(new System.Guid(theProcess.getDefinition().getContext2()), new System.Guid(theProcess.getDefinition().getContext()), theCachePath));
					
				}
			}

			if (directive.GraphicType != GraphicalReportDirective.NoGraphic)
			{

				StringWriter sw = new StringWriter();
				sw.WriteLine("<script language=\"javascript\">");
				sw.WriteLine("function SVLaunchGraphicalHistory_" + directive.Binding + "()");
				sw.WriteLine("{");
				// The cache path goes into the query string URL-encoded. With a null process it is
				// still "", so the page receives an empty tempdir.
				sw.WriteLine("var w = window.open('graphical_history.zentevex.aspx?tempdir=" + HttpUtility.UrlEncode(theCachePath) + "', 'ZenteVexGraphicalHistory', 'width=500,height=500,resizable=yes');");
				sw.WriteLine("}");
				sw.WriteLine("</script>");
				sw.Close();
				theLighboxMarkup = sw.ToString();
				// The inline markup built above is replaced here by the launcher link and survives
				// only in the markup.html file. The link carries this call's markup GUID.
				theMarkup = "<a href=\"javascript:SVFormLaunchGraphicalHistory('" + theMarkupGuid + "');\">";
				if (directive.GraphicUrl != null && directive.GraphicUrl.Length > 0)
				{
					// A configured GraphicUrl is inserted into the src attribute unencoded. When
					// none is set, the default popup image is used.
					theMarkup = theMarkup + "<img border=\"0\" src=\"" + directive.GraphicUrl + "\"/>";
				}
				else
				{
					theMarkup += "<img border=\"0\" src=\"/_layouts/images/zentevex_history_control_popup.gif\"/>";
				}
				theMarkup += "</a>";
				theMarkup = "<span>" + theMarkup + "</span>";
			}

			// theLighboxMarkup holds either the launcher script or "". The lightbox divs
			// themselves, when built, are part of theMarkup.
			theResults = new WorkflowGraphicPackagerResults(theMarkup, theLighboxMarkup);
			
			if (logger.IsDebugEnabled)
			{
				logger.Debug("Return: {0}", theResults);
			};

			trace_logger.Exiting();

			return theResults;
		}

	}

}
