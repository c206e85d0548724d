/*
 * Serves the site's landing view, with no data or logic behind it.
 */
using System;
using System.Web.Mvc;

namespace WFAdminWeb.Controllers
{
    public class HomeController : Controller
    {
        public ActionResult Index()
        {
            return View();
        }
    }
}
