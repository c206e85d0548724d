/*
 * Pluggable ITreeFactoryFactory that StructureMap can resolve by its registered name. GetFactory
 * returns a new TreeFactoryServerWss3Impl on every call, whatever theType holds, between trace
 * entry and exit logging.
 */
using StructureMap;
using System.Reflection;
using ZenteVex.SVCore;

namespace ZenteVex.View
{
	[PluggableAttribute("ZenteVex.View.TreeFactoryFactoryDefaultImpl", "")]
	public class TreeFactoryFactoryDefaultImpl : ITreeFactoryFactory
	{
		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

		public ITreeFactory GetFactory(string theType)
		{
			trace_logger.Entering();
			ITreeFactory theReturn = null;
            
			theReturn = new TreeFactoryServerWss3Impl();
			
            trace_logger.Exiting();
			return theReturn;
		}
	}
}
