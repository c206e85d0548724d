using System;
using System.Security;
using System.Security.Permissions;
using System.Runtime.InteropServices;
using System.Security.Cryptography;    
using System.Text;

namespace ZenteVex.SVCore
{
    /// <summary>
    /// Wraps DPAPI with machine scope, so any account on the same machine can unprotect a value,
    /// but another machine cannot.
    /// </summary>
    public static class Protect
    {
        public const string MagicPrefix = "!~@/";
        private static byte[] entropy = Encoding.Unicode.GetBytes("ENTROPY_PLACEHOLDER");
        /// <summary>
        /// Output is the prefix followed by Base64 of the protected bytes; DecryptString uses that
        /// prefix to tell protected values from plain text.
        /// </summary>
        public static string EncryptSring(SecureString input)
        {
            byte[] encryptedData = ProtectedData.Protect(Encoding.Unicode.GetBytes(ToInsecureString(input)), entropy, DataProtectionScope.LocalMachine);
            return MagicPrefix + Convert.ToBase64String(encryptedData);
        }

        /// <summary>
        /// Input without the prefix is returned as plain text. Any failure, such as bad Base64 or
        /// data protected on another machine, yields an empty SecureString rather than an
        /// exception.
        /// </summary>
        public static SecureString DecryptString(string encryptedData)
        {

            //The fact that our encrypted string could be hacked based upon the prefix is unimportant since Windows password complexity rules require much more than 4 characters.            
            try
            {
                if (encryptedData.StartsWith(MagicPrefix))
                {
                    // Unprotect must see only the Base64 payload, so the prefix is stripped first.
                    encryptedData = encryptedData.Substring(MagicPrefix.Length); //Remove the magic bytes because the decryption routine has an expectation...
                    byte[] decryptedData = ProtectedData.Unprotect(Convert.FromBase64String(encryptedData), entropy, DataProtectionScope.LocalMachine);
                    return ToSecureString(Encoding.Unicode.GetString(decryptedData));
                }
                else //Assume it's a plain old password...this is a really bad idea...
                {
                    return ToSecureString(encryptedData);
                }                
            }
            catch
            {
                return new SecureString();
            }            
        }

        public static SecureString ToSecureString(string input)
        {            
            SecureString secure = new SecureString();
            foreach (char c in input)
            {
                secure.AppendChar(c);
            }
            // The result is read-only, so callers cannot append to it later.
            secure.MakeReadOnly();
            return secure;
        }

        public static string ToInsecureString(SecureString input)
        {
            string returnValue = string.Empty;
            IntPtr ptr = Marshal.SecureStringToBSTR(input);
            try
            {
                returnValue = Marshal.PtrToStringBSTR(ptr);
            }
            finally
            {
                // Zeroes the unmanaged copy before freeing it; the managed string returned still
                // holds the plain text.
                Marshal.ZeroFreeBSTR(ptr);
            }
            return returnValue;
        }
    }
    
}
