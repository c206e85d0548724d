/*
 * Holds a reference string, given whole or built as list GUID, semicolon and item id, and splits
 * it back into those two parts.
 */
using System;

namespace ZenteVex.SharePoint.Impl
{
    public class ReferenceId
    {
        private string id;

        public ReferenceId(string theId)
        {
            this.id = theId;
        }

        public ReferenceId(string theListGuid, string theItemId)
        {
            // For example "abc" and "7" give "abc;7", which both getters split at the first
            // semicolon.
            this.id = theListGuid + ";" + theItemId;
        }

        public override string ToString()
        {
            return this.id;
        }

        public string GetListGuid()
        {
            string ret = null;
            if ((this.id != null) && ( this.id.Length > 0))
            {
                int index = this.id.IndexOf(";");
                if (index != -1)
                {
                    // Returns null for a null or empty id, or one without a semicolon.
                    ret = this.id.Substring(0, index);
                }
            }
            return ret;
        }

        public int GetItemId()
        {
            int ret = -1;
            if ((this.id != null) && (this.id.Length > 0))
            {
                int index = this.id.IndexOf(";");
                if (index != -1)
                {
                    // "abc;7" gives 7; a non-numeric tail makes Convert.ToInt32 throw, and no
                    // semicolon leaves -1.
                    ret = Convert.ToInt32(this.id.Substring(index +1));
                }
            }
            return ret;
        }

    }
}
