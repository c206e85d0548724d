/*
 * Mutable pair of a string key and a string value.
 */
namespace ZenteVex.Model
{
    public class SVKeyValuePair
    {
        private string key;
        private string myValue;
        private static ZenteVex.SVCore.SVLogger logger = ZenteVex.SVCore.SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static ZenteVex.SVCore.SVLogger trace_logger = ZenteVex.SVCore.SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static ZenteVex.SVCore.SVLogger timer_logger = ZenteVex.SVCore.SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// Leaves both fields null so they can be filled in later through the setters.
        /// </summary>
        public SVKeyValuePair()
        {
        }

        /// <summary>
        /// Stores both strings as given, with no validation; either may be null.
        /// </summary>
        public SVKeyValuePair(string theKey, string theValue)
        {
            key = theKey;
            myValue = theValue;
        }

        public string Key
        {
            get { return key; }
            set { key = value; }
        }

        public string Value
        {
            get { return myValue; }
            set { myValue = value; }
        }

    }
}
