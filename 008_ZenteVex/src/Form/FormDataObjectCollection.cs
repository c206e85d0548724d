/*
 * Finds form data objects by name in a list supplied by the caller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ZenteVex.Core;
using ZenteVex.SVCore;

using ADODB;

namespace ZenteVex.Form
{
    [Serializable]
    public class FormDataObjectCollection
    {
        private IList formDataObjects;

        /// <summary>
        /// Stores the list reference as given, so Add also changes the caller's list.
        /// </summary>
        public FormDataObjectCollection(IList theFormDataObjects)
        {
            this.formDataObjects = theFormDataObjects;
        } //FormDataObjectCollection(IList theFormDataObjects)

        /// <summary>
        /// Returns the first object whose Name equals theName exactly (case-sensitive), or null if
        /// none does.
        /// </summary>
        public IFormDataObject GetDataObject(String theName)
        {
            IFormDataObject returner = null;

            foreach (IFormDataObject lobjFormDataObject in this.formDataObjects)
            {
                if (lobjFormDataObject.Name == theName)
                {
                    returner = lobjFormDataObject;

                    break;
                }
            }

            return returner;
        } //GetDataObject(String theName)

        public void Add(IFormDataObject theDataObject)
        {
            formDataObjects.Add(theDataObject);
        }

    } //FormDataObjectCollection
}
