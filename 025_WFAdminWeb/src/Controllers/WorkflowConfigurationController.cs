/*
 * Index, its only action, renders the default view without any model.
 */
using System;
using System.Web;
using System.Web.Mvc;

namespace WFAdminWeb.Controllers
{
    public class WorkflowConfigurationController : Controller
    {
        public ActionResult Index()
        {
            return View();
        }
    }
}
