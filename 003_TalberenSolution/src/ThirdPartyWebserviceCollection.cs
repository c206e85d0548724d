using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Talberen.Solution.Properties;

namespace Talberen.Solution
{
    /// <summary>
    /// Holds list of WebServices 
    /// </summary>
    public class ThirdPartyWebserviceCollection : IThirdPartyWebserviceCollection
    {
        /// <summary>
        /// Creates an instance of the webservice collection.
        /// </summary>
        public ThirdPartyWebserviceCollection()
        {
            // Starts empty; the Webservices setter can replace this list, and null is not rejected
            // there.
            lstWebservices = new List<ThirdPartyWebservice>();
        }

        /// <summary>
        /// Gets ThirdPartyWebservice instance at specified index.
        /// </summary>
        /// <param name="i">Index</param>
        /// <returns>ThirdPartyWebservice</returns>
        public IThirdPartyWebservice this[int i]
        {
            get { return lstWebservices[i]; }
        }

        private List<ThirdPartyWebservice> lstWebservices;

        /// <summary>
        /// List<ThirdPartyWebservice> holding the webservice objects
        /// </summary>
        public List<ThirdPartyWebservice> Webservices
        {
            get { return lstWebservices; }
            set { lstWebservices = value; }
        }
        
        /// <summary>
        /// Adds the webservice to collection.
        /// </summary>
        /// <param name="pobjWebservice">IThirdPartyWebservice object </param>
        public void AddWebservice(IThirdPartyWebservice pobjWebservice)
        {
            // The cast throws InvalidCastException for any IThirdPartyWebservice that is not a
            // ThirdPartyWebservice. This overload performs no name or duplicate check.
            lstWebservices.Add((ThirdPartyWebservice)pobjWebservice);
        }

        /// <summary>
        /// Adds the webservice to collection.
        /// </summary>
        /// <param name="strName">Name of the webservice</param>
        /// <param name="strFileName">Name of the WSDL file.</param>
        /// <param name="strURL">URL of the webservice</param>
        /// <param name="isFile">bool isFile</param>
        /// <param name="strUserName">Username of webservice.</param>
        /// <param name="strPassword">Password of webservice.</param>
        /// <param name="strDomain">Domain of webservice.</param>
        /// <param name="isSpecifiedAccount">User/OwnAccount of webservice</param>
        /// <returns></returns>
        public IThirdPartyWebservice AddWebservice(string strName, String strFileName, String strURL, bool isFile, string strUserName, string strPassword, string strDomain, bool isSpecifiedAccount)
        {
            string msg = null;
            // A name that is invalid or already present, in any letter case, ends in an exception
            // carrying the message instead of a false result.
            bool isValid = this.IsWebserviceWithValidName(strName, out msg);
            if (isValid)
            {
                ThirdPartyWebservice objWebservice = new ThirdPartyWebservice(strName, strFileName, strURL, isFile, strUserName, strPassword
                                                                                    , strDomain, isSpecifiedAccount);
                this.Webservices.Add(objWebservice);
                return objWebservice;
            }
            else
            {
                throw new Exception(msg);
            }
        }

        /// <summary>
        /// Adds the webservice to the collection.
        /// </summary>
        /// <param name="strName">Name of the webservice.</param>
        /// <param name="strFileName">Name of the WSDL file.</param>
        /// <param name="strURL">URL of the webservice.</param>
        /// <param name="isFile">bool isFile</param>'
        /// <returns></returns>
        public IThirdPartyWebservice AddWebservice(String strName, String strFileName, String strURL, bool isFile)
        {
            string msg = null;
            bool isValid = this.IsWebserviceWithValidName(strName, out msg);
            if (isValid)
            {
                ThirdPartyWebservice objWebservice = new ThirdPartyWebservice(strName, strFileName, strURL, isFile, String.Empty, String.Empty, String.Empty, false);
                this.Webservices.Add(objWebservice);
                return objWebservice;
            }
            else
            {
                throw new Exception(msg);
            }
        }

        /// <summary>
        /// Retrieves the webservice using its pseudo name.
        /// </summary>
        /// <param name="pstrName">Name of the webservice</param>
        /// <returns>IThirdPartyWebservice</returns>
        public IThirdPartyWebservice GetWebserviceByPseudoName(String pstrName)
        {
            // The match ignores case, so "orders.WSDL" finds "Orders.wsdl". When several entries
            // match, the first in list order is returned, and null is returned when none do.
            IThirdPartyWebservice objWebservice = lstWebservices.Find(pobjWebservice => String.Compare(pobjWebservice.PseudoName,pstrName,StringComparison.InvariantCultureIgnoreCase) == 0 );
           
            return objWebservice;
        }

        /// <summary>
        ///  Retrieves the webservice using its friendly name.
        /// </summary>
        /// <param name="pstrName">Friendly name of the webservice.</param>
        /// <returns>IThirdPartyWebservice</returns>
        public IThirdPartyWebservice GetWebserviceByName(String pstrName)
        {
            IThirdPartyWebservice objWebservice = lstWebservices.Find(pobjWebservice => String.Compare(pobjWebservice.Name, pstrName, StringComparison.InvariantCultureIgnoreCase) == 0);

            return objWebservice;
        }

        /// <summary>
        /// Retrieves the webservice using its file name.
        /// </summary>
        /// <param name="pstrName">File name of the webservice.</param>
        /// <returns>IThirdPartyWebservice</returns>
        public IThirdPartyWebservice GetWebserviceByFileName(String pstrName)
        {
            IThirdPartyWebservice objWebservice = lstWebservices.Find(pobjWebservice => String.Compare(pobjWebservice.FileName, pstrName, StringComparison.InvariantCultureIgnoreCase) == 0);

            return objWebservice;
        }

        /// <summary>
        /// Checks whether the webservice added or renamed to the collection doesn't causes duplicates.
        /// </summary>
        /// <param name="pstrName">Friendly name of the webservice to validate.</param>
        /// <param name="theMessage">Error message.</param>
        /// <returns>true is webservices name allowed otherwise false.</returns>
        public bool IsNameAllowed(String pstrName, out string theMessage)
        {
            theMessage = null;
            bool isNameAllowed = true;

            // Meant for renames: the service being renamed is still in the list, so a single match
            // is expected, and only a second entry with the same name makes the name a duplicate.
            if (IsNameValid(pstrName, out theMessage))
            {
                int iCount = 0;

                for (int i = 0; i < lstWebservices.Count; i++)
                {
                    ThirdPartyWebservice tpWebservice = lstWebservices[i];

                    if (String.Compare(tpWebservice.Name, pstrName, StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        iCount++;
                    }
                }

                // A count of exactly 1 is accepted even when that match is a different service
                // than the one being renamed.
                if (iCount > 1)
                {
                    isNameAllowed = false;
                }

                if (!isNameAllowed)
                {
                    theMessage = Resources.DuplicateName;
                }
            }
            else
            {
                isNameAllowed = false;
            }

            return isNameAllowed;
        }

        /// <summary>
        /// Removes the webservice from collection.
        /// </summary>
        /// <param name="pstrName">Pseudo name of the webservice.</param>
        public bool RemoveWebserviceByPseudoName(String pstrName)
        {
            bool isSuccessfull = false;
            // The count test only skips the lookup on an empty list; the result is false both then
            // and when no entry matches.
            if (lstWebservices.Count > 0)
            {
                ThirdPartyWebservice objWebservice = (ThirdPartyWebservice)this.GetWebserviceByPseudoName(pstrName);
                if (objWebservice != null)
                {
                    isSuccessfull = this.lstWebservices.Remove(objWebservice);
                }
            }

            return isSuccessfull;
        }

        /// <summary>
        /// Gets the count of the webservices in collection.
        /// </summary>
        /// <returns>int</returns>
        public Int32 GetWebserviceCount()
        {
            return this.lstWebservices.Count;
        }

        /// <summary>
        /// validate webservices name.
        /// </summary>
        /// <param name="pstrWebserviceName">string pstrWebserviceName</param>
        /// <param name="theMessage">bool</param>
        /// <returns></returns>
        public bool IsWebserviceWithValidName(String pstrWebserviceName, out string theMessage)
        {
            theMessage = null;
            bool isSuccessful = false;
            // Unlike IsNameAllowed, any existing entry with the same name (case ignored) rejects
            // the name, which suits adding a new service.
            if (IsNameValid(pstrWebserviceName, out theMessage))
            {
                if (GetWebserviceByName(pstrWebserviceName) != null)
                {
                    theMessage = Resources.DuplicateName;
                    isSuccessful = false;
                }
                else
                {
                    isSuccessful = true;
                }
            }
            else
            {
                isSuccessful = false;
            }
            return isSuccessful;
        }
        private bool IsNameValid(String theName, out string theMessage)
        {
            theMessage = null;
            bool valid = true;
            try
            {
                // Rules: at most 150 characters, only ASCII letters, digits and spaces, and not
                // blank. A null name throws on Length, and the catch turns that into an invalid
                // result whose message is the exception text.
                if (theName.Length <= 150)
                {
                    Regex r = new Regex("[^a-zA-Z0-9 ]");
                    // The blank test catches an empty name or one made only of spaces, since
                    // spaces alone pass the character pattern.
                    if (r.IsMatch(theName) || theName.Trim() == string.Empty)
                    {
                        valid = false;
                        theMessage = Resources.InvalidWebServiceName;
                    }
                }
                else
                {
                    valid = false;
                    theMessage = string.Format(Resources.InvalidWebServiceLength, 150); // web service name. should have max 150 characters.
                }
            }
            catch (Exception x)
            {
                valid = false;
                theMessage = x.Message;
            }
            return valid;
        }
    }
}
