/*
 * Gives form data object classes two helpers: removing brackets from column names and fetching the
 * FormZombie of a view.
 */
using ZenteVex.Core;
using ZenteVex.SVCore;
using Microsoft.SharePoint;

using ADODB;

namespace ZenteVex.Form
{
    public class FormDataObjectCommon
    {
        private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// Rewrites each array entry in place through FormUtility.StripBrackets, so the caller's
        /// array changes.
        /// </summary>
        protected void StripBrackets(string[] theColumns)
        {
            for (int i = 0; i < theColumns.Length; i++)
            {
                theColumns[i] = FormUtility.StripBrackets(theColumns[i]);
            }
        }

        /// <summary>
        /// Wraps FormUtility.GetFormZombie with trace logging and returns whatever it returns, null
        /// included.
        /// </summary>
        protected FormZombie GetFormZombie(string theViewName, string theFormReference)
        {
            trace_logger.Entering();

            FormZombie lobjZombie = FormUtility.GetFormZombie(theViewName, theFormReference);

            trace_logger.Exiting();

            return lobjZombie;
        }
    }
}
