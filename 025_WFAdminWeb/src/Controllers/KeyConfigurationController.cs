/*
 * Serves the key configuration pages and the JSON endpoints behind them: listing key names,
 * reading the key structure as XML, paging through keys, reading one key and saving a key's values
 * for site, web and list scopes. Each data action calls KeyConfigurationManager, which can return
 * either data or a ready HttpStatusCodeResult. A status result is passed through unchanged, and
 * any other data is turned into JSON, with XML usually carried as a string. Failures are logged
 * with message and stack trace when error logging is enabled and answered with a 400 carrying the
 * exception message.
 */
#region + Using Directives
using System;
using System.Linq;
using System.Net;
using System.Web.Mvc;
using System.Xml;
using System.Xml.Linq;
using System.Text.RegularExpressions;

using ZenteVex.SVCore;

using WFAdminWeb.Models;

#endregion

namespace WFAdminWeb.Controllers
{
	public class KeyConfigurationController : Controller
	{
		#region - Variable Declarations -

		/// <summary>
		/// Error logger named after this controller's type; the "Trace."-prefixed logger below only
		/// records method entry and exit.
		/// </summary>
		static private SVLogger logger = SVLogManager.GetLogger( System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString() );
        static private SVLogger trace_logger = SVLogManager.GetLogger( "Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString() );

		#endregion

		#region + Page Actions +

		/// <summary>
		/// The three page actions only render their views inside trace markers; their data is
		/// loaded through the GET endpoints below.
		/// </summary>
		public ActionResult Index()
		{
            trace_logger.Entering();
            trace_logger.Exiting();
			return View();
		}

		public ActionResult EditKey()
		{
            trace_logger.Entering();
            trace_logger.Exiting();
			return View();
		}

		public ActionResult AddKey()
		{
            trace_logger.Entering();
            trace_logger.Exiting();
			return View();
		}

		#endregion

		#region + GET

		/// <summary>
		/// Returns the keys-with-structure document as its OuterXml string inside JSON, so the
		/// client parses the XML itself.
		/// </summary>
		public ActionResult GetKeyDropdownStr(string server)
		{
            trace_logger.Entering();
            ActionResult oRet = null;
            try
            {
                object data = KeyConfigurationManager.GetKeysWithStructureXML(server);
                // The manager returns a plain object: a status result is an error it has already
                // shaped, and anything else is treated as an XmlDocument.
                if(data is HttpStatusCodeResult)
                {
                    oRet = data as HttpStatusCodeResult;
                }
                else
                {
                    // A non-null object of any other type makes this cast throw and ends in the
                    // catch as a 400; null passes the cast and gets the generic unknown-error
                    // message.
                    XmlDocument xml = (XmlDocument)data;
                    if (xml != null)
                        oRet = Json(xml.OuterXml, JsonRequestBehavior.AllowGet);
                    else
                        oRet = this.HttpStatusResult(System.Net.HttpStatusCode.BadRequest, Resources.Resource.WFAdminWeb_Page_UnknownError);
                }
            }
            catch (Exception exp)
            {
                if(logger.IsErrorEnabled)
                {
                    logger.Error("Exception occured: {0}.", exp.Message);
                    logger.Error("Stacktrace: {0}.", exp.StackTrace);
                }
                oRet = this.HttpStatusResult(System.Net.HttpStatusCode.BadRequest, exp.Message);
            }
            trace_logger.Exiting();
            return oRet;
		}

		/// <summary>
		/// Returns the key names from the manager as JSON; a null from the manager becomes a 400
		/// with the generic unknown-error message.
		/// </summary>
		public ActionResult GetSuggestions(string server)
		{
            trace_logger.Entering();
            ActionResult oRet = null;
            try
            {
                object obj = KeyConfigurationManager.GetKeyNames(server);
                if (obj is HttpStatusCodeResult)
                {
                    oRet = obj as HttpStatusCodeResult;
                }
                else if (obj != null)
                {
                    oRet = Json(obj, JsonRequestBehavior.AllowGet);
                }
                else
                {
                    oRet = this.HttpStatusResult(System.Net.HttpStatusCode.BadRequest, Resources.Resource.WFAdminWeb_Page_UnknownError);
                }
            }
            catch (Exception exp)
            {
                if(logger.IsErrorEnabled)
                {
                    logger.Error("Exception occured: {0}.", exp.Message);
                    logger.Error("Stacktrace: {0}.", exp.StackTrace);
                }
                oRet = this.HttpStatusResult(System.Net.HttpStatusCode.BadRequest, exp.Message); ;
            }
            trace_logger.Exiting();
            return oRet;
		}

        /// <summary>
        /// Returns one page of keys for the given scope and filters. ValidateInput(false) turns off
        /// ASP.NET request validation for this action, so filter values may contain markup
        /// characters. The document the manager returns is then cut to one page here, and Total
        /// counts every Key element in it.
        /// </summary>
        [ValidateInput(false)]
        public ActionResult GetKeys(string server, string siteguid, string webguid, string listguid, 
            string type, Int32 havingvalues, Int32 pagesize, Int32 pagenumber, string namefilter, 
            string orderby, string ordersort)
        {
            trace_logger.Entering();
            ActionResult oRet = null;
            Int32 tmpTotalPages = 0, tmpTotal = 0;
            try
            {
                // A zero page size or a page number below 1 is rejected before the manager is
                // called, which also keeps the page-count division below from dividing by zero.
                if (pagesize != 0 && pagenumber > 0)
                {
                    object obj = KeyConfigurationManager.GetKeys(server, siteguid, webguid, listguid, type,
                            havingvalues, namefilter, pagesize, pagenumber, orderby, ordersort);
                    if (obj is HttpStatusCodeResult)
                    {
                        oRet = obj as HttpStatusCodeResult;
                    }
                    else if (obj != null)
                    {
                        var refXML = obj as XDocument;
                        // Descendants finds Key elements at any depth below the root, not only its
                        // direct children.
                        tmpTotal = refXML.Root.Descendants("Key").Count();
                        // Ceiling division: 23 keys with pagesize 10 gives 23 % 10 = 3, so 23 / 10
                        // + 1 = 3 pages, while 20 keys gives exactly 2.
                        if (tmpTotal % pagesize == 0) tmpTotalPages = tmpTotal / pagesize;
                        else tmpTotalPages = (tmpTotal / pagesize) + 1;
                        // Page numbers start at 1; page 3 of size 10 skips 20 keys and takes at
                        // most 10, here the last 3 of 23. A page past the end yields an empty Keys
                        // element.
                        var records = refXML.Root.Descendants("Key")
                            .Skip(pagesize * (pagenumber - 1))
                            .Take(pagesize);

                        // The chosen nodes are wrapped in a new Keys root, and SaveOptions.None
                        // writes it as indented XML text for the JSON reply.
                        refXML = new XDocument(new XElement("Keys",
                        from node in records
                        select node));
                        var pJSON = new { Total = tmpTotal, TotalPages = tmpTotalPages, records = refXML.ToString(SaveOptions.None) };
                        oRet = Json(pJSON, JsonRequestBehavior.AllowGet);
                    }
                    else
                    {
                        oRet = this.HttpStatusResult(System.Net.HttpStatusCode.BadRequest, Resources.Resource.WFAdminWeb_Page_UnknownError);
                    }
                }
                else
                {
                    oRet = this.HttpStatusResult(System.Net.HttpStatusCode.BadRequest, Resources.Resource.WFAdminWeb_Page_UnknownError);
                }
            }
            catch (Exception exp)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.Error("Exception occured: {0}.", exp.Message);
                    logger.Error("Stacktrace: {0}.", exp.StackTrace);
                }
                oRet = this.HttpStatusResult(System.Net.HttpStatusCode.BadRequest, exp.Message);
            }
            trace_logger.Exiting();
            return oRet;
        }

        /// <summary>
        /// Returns one key's XML as a string inside JSON. The name must be one or more ASCII
        /// letters, digits, hyphens or underscores; a name with a space or a dot gets a 400 with
        /// the key-name message, and the manager is not called.
        /// </summary>
        [ValidateInput(false)]
        public ActionResult GetKey(string server, string keyname)
        {
            trace_logger.Entering();
            ActionResult oRet = null;

            var regex = new Regex(@"^[a-zA-Z0-9\-_]+$", RegexOptions.IgnoreCase);
            var match = regex.Match(keyname);
            if (match != null && match.Success)
            {
                try
                {
                    // Only the manager call and the serialization are inside the try, so a null
                    // element from GetKey makes ToString throw and returns a 400.
                    XElement refXml = KeyConfigurationManager.GetKey(server, keyname);
                    var retObj = new { xml = refXml.ToString(SaveOptions.None) };
                    oRet = Json(retObj, JsonRequestBehavior.AllowGet);
                }
                catch (Exception exp)
                {
                    if (logger.IsErrorEnabled)
                    {
                        logger.Error("Exception occured: {0}.", exp.Message);
                        logger.Error("Stacktrace: {0}.", exp.StackTrace);
                    }
                    oRet = this.HttpStatusResult(System.Net.HttpStatusCode.BadRequest, exp.Message);
                }
            }
            else
            {
                oRet = this.HttpStatusResult(System.Net.HttpStatusCode.BadRequest, Resources.Resource.WFAdminWeb_Page_KeyPage_KeyNameCharacters);
            }
            trace_logger.Exiting();
            return oRet;
        }
        #endregion

        #region + POST +
        /// <summary>
        /// Saves a key's values; the name and the four arrays go to the manager unchanged, and its
        /// return value is sent back as JSON.
        /// </summary>
        [ValidateInput(false)]
        public ActionResult UpdateKey(string server, string name, string[] siteguids, string[] webguids, string[] listguids, string[] values)
        {
            trace_logger.Entering();
            ActionResult oRet = null;
            try
            {
                oRet = Json(KeyConfigurationManager.UpdateKey(server, name, siteguids, webguids, listguids, values), JsonRequestBehavior.AllowGet);
                // TempData keeps the success message for the next request, and it is set only
                // after UpdateKey returns without throwing.
                TempData["KeyMessages"] = string.Format(Resources.Resource.WFAdminWeb_Page_ServerConfig_KeyAddedOrUpdatedSuccessfully, name);
            }
            catch (Exception exp)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.Error("Exception occured: {0}.", exp.Message);
                    logger.Error("Stacktrace: {0}.", exp.StackTrace);
                }
                oRet = this.HttpStatusResult(System.Net.HttpStatusCode.BadRequest, exp.Message);
            }
            trace_logger.Exiting();
            return oRet;
        }
        #endregion

    }
}
