using System;
using System.Text;

namespace ZenteVex.SVCore
{
    public class SVLogUtility
    {
        /// <summary>
        /// This is an internal function that searches for the password in a connection
        /// string and hides the password in the string.
        /// </summary>
        /// <param name="connectionString">The string that could contain a password</param>
        /// <returns>Either the same connectionString or a new string with the password
        /// hidden.</returns>
        public static string HidePasswordSQLConnection(string connectionString)
        {
            // Masking is positional. It starts 9 characters after "Password" (the word plus '=')
            // and stops one character before "database", for a layout like
            // "Password=x;database=...". If "database" comes before "Password", or is absent,
            // masking stops at the next ';' after "Password", or at the end of the string.
            int iIndexPassword = connectionString.IndexOf("Password",
                System.StringComparison.OrdinalIgnoreCase);
            int iIndexDatabase = connectionString.IndexOf("database",
                System.StringComparison.OrdinalIgnoreCase);
            if (iIndexPassword > -1)
            {
                System.Text.StringBuilder sbModifiedConnectionString =
                    new System.Text.StringBuilder(connectionString);
                // If fewer than 9 characters remain after "Password", the loop start is past the
                // end. It then does not run, because the end bound is lower still.
                int iPasswordEnd = iIndexDatabase - 1;
                if (iIndexDatabase < iIndexPassword)
                {
                    iPasswordEnd = connectionString.IndexOf(';', iIndexPassword);
                    if (iPasswordEnd < 0)
                        iPasswordEnd = connectionString.Length;
                }
                for (int iPasswordChar = iIndexPassword + 9;
                    iPasswordChar < iPasswordEnd; iPasswordChar++)
                {
                    sbModifiedConnectionString[iPasswordChar] = '*';
                }
                return sbModifiedConnectionString.ToString();
            }

            else
                return connectionString;
        }
        /// <summary>
        /// This is an internal function that hides the text between the first two
        /// occurrences of a tag in a string.
        /// </summary>
        /// <param name="stringToProcess">The string that could contain a password</param>
        /// <param name="whatTagNotToShow">The tag that encloses the text to hide</param>
        /// <returns>Either the same stringToProcess or a new string with the password
        /// hidden.</returns>
        public static string HidePasswordInTag(string stringToProcess, string whatTagNotToShow)
        {
            // The second search starts one character after the first match, so a tag that overlaps
            // itself can match inside the first occurrence.
            int iIndexPassword = stringToProcess.IndexOf(whatTagNotToShow,
                System.StringComparison.OrdinalIgnoreCase);
            {
                if (iIndexPassword > -1)
                {
                    int iIndexDatabase = stringToProcess.IndexOf(whatTagNotToShow,
                        iIndexPassword + 1, System.StringComparison.OrdinalIgnoreCase);
                    if (iIndexDatabase > -1)
                    {
                        System.Text.StringBuilder sbModifiedConnectionString =
                            new System.Text.StringBuilder(stringToProcess);
                        // The mask runs from just after the first tag up to the start of the
                        // second. For "<p>" in "<p>abc</p>", this covers "abc".
                        for (int iPasswordChar = iIndexPassword + whatTagNotToShow.Length;
                            iPasswordChar < iIndexDatabase; iPasswordChar++)
                        {
                            sbModifiedConnectionString[iPasswordChar] = '*';
                        }
                        return sbModifiedConnectionString.ToString();
                    }
                    else
                        return stringToProcess;
                }
                else
                    return stringToProcess;
            }
        }

        /// <summary>
        /// This is an internal function that searches for the password in a string
        /// and replaces the password in the string.
        /// </summary>
        /// <param name="hidePWInMe">The string that could contain a password</param>
        /// <returns>Either the same hidePWInMe or a new string with the password
        /// replaced.</returns>
        public static string SearchAndHidePasswords(string hidePWInMe,
            string pwBeforeWhatString, string passwordEqualString, string replaceWith)
        {
            string temp = hidePWInMe;

            // "AT_THE_END" is a sentinel meaning the password runs to the end of the string. A
            // null pwBeforeWhatString returns the input unchanged.
            if (pwBeforeWhatString != null && !pwBeforeWhatString.Equals("AT_THE_END"))
            {
                int iIndexOfBeforeWhatString = temp.IndexOf(pwBeforeWhatString,
                    System.StringComparison.OrdinalIgnoreCase);
                if (iIndexOfBeforeWhatString > -1)
                {
                    /*
                     * Search backwards from the pwBeforeWhatString to find the
                     * passwordEqualString if it's there. */
                    int iIndexOfPWOccurrence = temp.LastIndexOf(passwordEqualString,
                        iIndexOfBeforeWhatString, System.StringComparison.OrdinalIgnoreCase);

                    // If we found both and if the end of the passwordEqualString
                    // is before the pwBeforeWhatString start, then they're
                    // sequential.
                    if (iIndexOfBeforeWhatString > -1 && iIndexOfPWOccurrence > -1
                        && iIndexOfBeforeWhatString > iIndexOfPWOccurrence)
                    {
                        // The cut includes passwordEqualString itself, so replaceWith must supply
                        // its own key text if the key should survive.
                        string sbModifiedPWString = temp.Substring(iIndexOfPWOccurrence,
                            iIndexOfBeforeWhatString - iIndexOfPWOccurrence);

                        /*
                         * Make sure the passwordEqualString is not more than a specific distance
                         * from the pwBeforeWhatString.  This is to prevent
                         * ?Password=secret&command=Open where
                         * it starts triggering on an invalid password because there's
                         * also an &command URL in there and it cuts off the end of the URL
                         * because it's over a certain length. */
                        if (sbModifiedPWString.Length < 96 + 41)
                            temp = temp.Replace(sbModifiedPWString, replaceWith);
                    }
                }
            }
            else
            if (pwBeforeWhatString != null && pwBeforeWhatString.Equals("AT_THE_END"))
            {
                int iIndexOfBeforeWhatString = temp.IndexOf(passwordEqualString,
                    System.StringComparison.OrdinalIgnoreCase);
                if (iIndexOfBeforeWhatString > -1)
                {
                    // Replace swaps every occurrence of that tail text, though in practice the
                    // tail occurs only once.
                    temp = temp.Replace(temp.Substring(iIndexOfBeforeWhatString), replaceWith);
                }
            }

            return temp;
        }
    }
}
