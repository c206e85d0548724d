/*
 * Holds one read-only document-icon entry: the key it was looked up by (a program id or a file
 * extension), plus its icon, edit text and open control strings. DocIconUtility builds these from
 * the icon XML file, and callers then read them through getter-only properties.
 */
namespace ZenteVex.SharePoint.Impl
{
    public class DocIconInfo
    {

        private string progId;
        private string extension;
        private string icon;
        private string editText;
        private string openControl;

        /// <summary>
        /// DocIconUtility passes null for whichever of the first two arguments was not the table
        /// key, so exactly one of ProgId and Extension is set on its entries.
        /// </summary>
        public DocIconInfo(string theProgId, string theExtension, string theIcon,
            string theEditText, string theOpenControl)
        {
            progId = theProgId;
            extension = theExtension;
            icon = theIcon;
            editText = theEditText;
            openControl = theOpenControl;
        }

        public string ProgId
        {
            get
            {
                return progId;
            }
        }

        public string Extension
        {
            get
            {
                return extension;
            }
        }

        /// <summary>
        /// Filled from the entry's Value attribute; null when the attribute is absent.
        /// </summary>
        public string Icon
        {
            get
            {
                return icon;
            }
        }

        public string EditText
        {
            get
            {
                return editText;
            }
        }

        public string OpenControl
        {
            get
            {
                return openControl;
            }
        }

    }

}
