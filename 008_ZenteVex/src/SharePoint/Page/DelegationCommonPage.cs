/*
 * Provides the client script shared by the delegation pages. It toggles the key and value input
 * blocks as the type selection changes. Index 4 shows both blocks. Any other nonzero index hides
 * the key block and shows the value block. Index 0 hides both. The script goes by the option's
 * position, not its value, so it parallels the server checks on types "4" and "0" only while the
 * options keep that order.
 */
using System.Web;
using System.Resources;
using System.Reflection;
using System.Xml.Serialization;
using ZenteVex.SVCore;
using ZenteVex.WorkFlow;


namespace ZenteVex.SharePoint.Page
{
	public class DelegationCommonPage : WorkflowPageBase {
		private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

		protected string GetJavascript() {
			return @"
<script language=""javascript"">
function SVOnChangeSelection(element)
{
    if(element.selectedIndex == 4)
    {
        var theDiv = document.getElementById(""keydiv"");
        theDiv.style.visibility = ""visible"";
        var theDiv = document.getElementById(""valuediv"");
        theDiv.style.visibility = ""visible"";
    }
    else
    {
        var theDiv = document.getElementById(""keydiv"");
        theDiv.style.visibility = ""hidden"";
    }
    if(element.selectedIndex != 0)
    {
        var theDiv = document.getElementById(""valuediv"");
        theDiv.style.visibility = ""visible"";
    }
    else
    {
        var theDiv = document.getElementById(""keydiv"");
        theDiv.style.visibility = ""hidden"";
        var theDiv = document.getElementById(""valuediv"");
        theDiv.style.visibility = ""hidden"";
    }
}
</script>
";
		}
	}
}
