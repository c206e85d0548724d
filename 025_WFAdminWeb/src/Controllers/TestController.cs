/*
 * Offers two actions: a POST-only Index that turns a fixed server's document lists into JSON name
 * and ID pairs, and test, which always answers 400 Bad Request with one message.
 */
using System;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Mvc;
using WFAdminWeb.Models;

namespace WFAdminWeb.Controllers
{
    public class TestController : Controller
    {
        [HttpPost]
        public JsonResult Index()
        {
            var list = SharePointClient.GetAllDocumentLists("http://devserver.example:2222");

            // Url holds the list's ID as text, not a web address.
            var d = list
                .Select(site => new
                {
                    Name = site.Title,
                    Url = site.ID.ToString()
                });

            return Json(d, JsonRequestBehavior.AllowGet);
        }
        public ActionResult test()
        {
            return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "My Message");
        }
    }
}
