/*
 * Creates IFormPackager instances from a type name through a process-wide singleton. GetInstance
 * builds the single factory under a lock, and GetFormPackager returns a new packager on each call.
 * The type is matched case-insensitively: empty or MHT types give the default packager, JPEG types
 * the browser-snapshot packager, "pdf" the converter packager and "hdl" the headless packager. Any
 * other type raises ArgumentException.
 */
using System;
using System.Reflection;

using ZenteVex.SVCore;
using ZenteVex.SVConfig;

namespace ZenteVex.Package
{
    /// <summary>
    /// Summary description for FormPackagerFactory.
    /// </summary>
    public class FormPackagerFactory
    {
        #region Member variables

        private static FormPackagerFactory instance = null;
        private static object lockObject = new object();
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        #endregion

        #region Constructors

        private FormPackagerFactory()
        {
        }

        #endregion

        public static FormPackagerFactory GetInstance()
        {
            // The lock stops two threads that call this at the same time from each creating a
            // factory.
            lock (lockObject)
            {
                if (instance == null)
                {
                    instance = new FormPackagerFactory();
                }
            }
            return instance;
        }

        public IFormPackager GetFormPackager(string theType)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Form Packager type requested: {0}", theType);
            }

            IFormPackager formPackager = null;

            // A null or empty type falls back to the plain MHT packager.
            if (theType == null || theType.Length == 0 ||
                theType.ToLower() == "mht" ||
                theType.ToLower() == "mhtml")
            {
                formPackager = new FormPackagerDefaultImpl();
            }
            else if (theType.ToLower() == "jpg" ||
						theType.ToLower() == "jpeg")
            {
				// The type itself is passed on, so "jpeg" and "jpg" produce output files with
				// those respective extensions.
				formPackager = new FormPackagerIEImpl(theType);
            }
            else if (theType.ToLower() == "pdf")
            {
                formPackager = new FormPackagerConversionImpl(theType);
            }
            else if (theType.ToLower() == "hdl")
            {
                // The requested "hdl" is not passed on; the headless packager is always built with
                // "jpg".
                formPackager = new FormPackagerHeadlessImpl("jpg"); 
            }
            else
            {
                logger.Error("Invalid form packager type.");
                throw new ArgumentException("Invalid form packager type '" + theType + "'.");
            }
            trace_logger.Exiting();
            return formPackager;
        }
    }
}
