using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.SharePoint.Administration;
using RaltaFen.DataAccessLayer;

namespace RaltaFen.SQL
{
    /// <summary>
    /// Farm property bag of the workflow database settings. Each web application has its own
    /// connection string under "RaltaFenConnectionString_" plus its id; "RaltaFenID" names the
    /// default web application. Values are stored encrypted behind the magic prefix; values without
    /// it are read as they are.
    /// </summary>
    public sealed class DBConnection
    {
        private DBConnection()
        {
        }

        /// <summary>
        /// An empty guid selects the default web application.
        /// </summary>
        public static string GetConnectionString(string theWebAppGuid)
        {
            if (String.IsNullOrEmpty(theWebAppGuid))
            {
                theWebAppGuid = GetFarmProperty(ConfigurationConstants.RALTAFENDEFAULTWEBAPPLICATIONID);
            }
            return GetFarmProperty(ConfigurationConstants.CONNECTIONSTRING + "_" + theWebAppGuid);
        }

        public static void SetConnectionString(string theConnectionString, string theWebAppGuid)
        {
            if (String.IsNullOrEmpty(theWebAppGuid))
            {
                theWebAppGuid = GetFarmProperty(ConfigurationConstants.RALTAFENDEFAULTWEBAPPLICATIONID);
            }
            SetFarmProperty(ConfigurationConstants.CONNECTIONSTRING + "_" + theWebAppGuid, theConnectionString);
        }

        /// <summary>
        /// Returns an empty string for a property the farm does not hold.
        /// </summary>
        public static string GetFarmProperty(string theKey)
        {
            object value = SPFarm.Local.Properties[theKey];
            return value == null ? String.Empty : Decrypt(value.ToString());
        }

        public static void SetFarmProperty(string theKey, string theValue)
        {
            SPFarm.Local.Properties[theKey] = Encrypt(theValue);
            SPFarm.Local.Update();
        }

        private static TripleDESCryptoServiceProvider GetAlgorithm()
        {
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();
            tdes.Key = md5.ComputeHash(Encoding.UTF8.GetBytes(ConfigurationConstants.ENCRYPTIONKEY));
            tdes.Mode = CipherMode.ECB;
            tdes.Padding = PaddingMode.PKCS7;
            md5.Clear();
            return tdes;
        }

        private static string Encrypt(string theValue)
        {
            byte[] plain = Encoding.UTF8.GetBytes(theValue ?? String.Empty);
            using (TripleDESCryptoServiceProvider tdes = GetAlgorithm())
            {
                byte[] cipher = tdes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
                return ConfigurationConstants.MAGICPREFIX + Convert.ToBase64String(cipher);
            }
        }

        private static string Decrypt(string theValue)
        {
            if (!theValue.StartsWith(ConfigurationConstants.MAGICPREFIX))
            {
                return theValue;
            }
            byte[] cipher = Convert.FromBase64String(theValue.Substring(ConfigurationConstants.MAGICPREFIX.Length));
            using (TripleDESCryptoServiceProvider tdes = GetAlgorithm())
            {
                return Encoding.UTF8.GetString(tdes.CreateDecryptor().TransformFinalBlock(cipher, 0, cipher.Length));
            }
        }
    }
}
