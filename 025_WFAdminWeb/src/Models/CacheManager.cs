/*
 * Wraps the ASP.NET application cache with logging and one absolute lifetime for every entry. The
 * static constructor reads that lifetime in minutes from the CacheExpirationTime app setting once
 * per application domain, and both Insert overloads apply it; Remove and Clear log cache errors
 * instead of throwing. Every member goes through HttpContext.Current, so calls need a live request
 * context.
 */
using System;
using System.Configuration;
using System.Web;
using System.Web.Caching;
using System.Web.Mvc;
using System.Reflection;
using ZenteVex.SVCore;
using ZenteVex.SVConfig;

namespace WFAdminWeb.Models
{
    public static class CacheManager
    {
        /// <summary>
        /// Lifetime in minutes used as the absolute expiration of every cached entry; set only in
        /// the static constructor.
        /// </summary>
        private static readonly Double CACHE_EXPIRE_TIME;
        private static SVLogger logger;
        private static SVLogger trace_logger;

        static CacheManager()
        {
            logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
            trace_logger =SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
            trace_logger.Entering();

            logger.Debug("Setting the CacheExpirationTime in static constructor of CacheManager class.");
            // The default of 5 is assigned before parsing, so a missing, empty or non-numeric
            // setting leaves it at 5, while "10" gives 10 minutes.
            CACHE_EXPIRE_TIME = (double)5;
            try
            {
                string strExpireTime = ConfigurationManager.AppSettings["CacheExpirationTime"];
                if (!string.IsNullOrEmpty(strExpireTime))
                {
                    CACHE_EXPIRE_TIME = Convert.ToDouble(strExpireTime);
                }
                
            }
            catch (Exception generalException)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.Error("An error occured while reading the value 'CacheExpirationTime' from web.config: {0}", generalException.Message);
                    logger.Error("Stacktrace: {0}.", generalException.StackTrace);
                }
            }
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Done with settins of the CacheExpirationTime in static constructor of CacheManager class, value is {0}.", ConfigurationManager.AppSettings["CacheExpirationTime"]);
            }
            trace_logger.Exiting();
        }
        /// <summary>
        /// Insert object into cache.
        /// </summary>
        /// <param name="strKey"></param>
        /// <param name="oValue"></param>
        public static void Insert(string strKey, object oValue)
        {
            trace_logger.Entering();

            logger.Debug("About to set the Cache for the key: {0}, and Value is: {1}.", strKey, oValue);
            // Expiry is absolute, not sliding: with the default lifetime an entry added at 10:00
            // disappears at 10:05 however often it is read, and Insert overwrites any entry
            // already under the key.
            HttpContext.Current.Cache.Insert(strKey, oValue, null, DateTime.Now.AddMinutes(CACHE_EXPIRE_TIME), Cache.NoSlidingExpiration);
            logger.Debug("Done with the setting of the Cache for the key: {0}, and Value is: {1}.", strKey, oValue);

            trace_logger.Exiting();
        }
        /// <summary>
        /// Insert JsonResult cache
        /// </summary>
        /// <param name="strKey"></param>
        /// <param name="oValue"></param>
        public static void Insert(string strKey, JsonResult oValue)
        {
            trace_logger.Entering();

            logger.Debug("About to set the Cache for the key: {0}, and Value is: {1}.", strKey, oValue);
            // Overload resolution picks this version when the argument's static type is
            // JsonResult; it stores the value the same way and differs only in logging the result
            // through GetString when debug logging is on.
            HttpContext.Current.Cache.Insert(strKey, oValue, null, DateTime.Now.AddMinutes(CACHE_EXPIRE_TIME), Cache.NoSlidingExpiration);
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Done with the setting of the Cache for the key: {0}, and Value is: {1}.", strKey, oValue.GetString());
            }

            trace_logger.Exiting();
        }
        /// <summary>
        /// Remove a key from cache
        /// </summary>
        /// <param name="strKey"></param>
        public static void Remove(string strKey)
        {
            trace_logger.Entering();

            logger.Debug("About to remove the key from the cache: {0}", strKey);
            try
            {
                // Cache.Remove returns null for a key that is absent, so removing an unknown key
                // is not an error.
                HttpContext.Current.Cache.Remove(strKey);
            }
            catch (Exception exGeneral)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.Error("An error occured while removing key from cache: {0}", exGeneral.Message);
                    logger.Error("Stacktrace: {0}", exGeneral.StackTrace);
                }
            }
            logger.Debug("Removed the key from the cache:{0} ", strKey);

            trace_logger.Exiting();
        }
        /// <summary>
        /// Get the cache for a given string key.
        /// </summary>
        /// <param name="strKey"></param>
        /// <returns></returns>
        public static object Get(string strKey)
        {
            trace_logger.Entering();

            logger.Debug("About to get the key from the cache: {0}.", strKey);
            // Returns null when the key was never stored or has already expired, so callers must
            // check before casting.
            return HttpContext.Current.Cache.Get(strKey);
        }
        /// <summary>
        /// Clear the httpcontext cache.
        /// </summary>
        public static void Clear()
        {
            trace_logger.Entering();

            logger.Info("About to clear the cache.");
            // Each key found by the enumerator is removed through Remove, so a failure on one key
            // is logged and clearing moves on to the next.
            var oDictEnum = HttpContext.Current.Cache.GetEnumerator();
            while (oDictEnum.MoveNext())
                Remove(oDictEnum.Key.ToString());
            logger.Info("Cleared the cache.");
        }
    }
}
