/*
 * Its one action returns the default Index view, with no model passed.
 */
using System;
using System.Web;
using System.Web.Mvc;

namespace WFAdminWeb.Controllers
{
    public class WorkflowAnalysisController : Controller
    {
        public ActionResult Index()
        {
            return View();
        }
    }
}
