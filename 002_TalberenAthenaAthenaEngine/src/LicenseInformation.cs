namespace Talberen.Athena.AthenaEngine
{
    /// <summary>
    /// Use to store License Info like LiscenceFeature Name, ApplicationName and Number of Maximun Records
    /// </summary>
    public class LicenseInformation
    {
        /// <summary>
        /// All fields start at their defaults: null strings and zero records. Callers have to set
        /// them before relying on the limit.
        /// </summary>
        private string _liscenceFeature;
        private string _applicationName;
        private int _maxNumberOfRecords;
        /// <summary>
        /// Default constructor
        /// </summary>
        public LicenseInformation()
        {
        }

        /// <summary>
        /// Use to store liscence Feature Name, example 'QRY'.
        /// </summary>
        public string LicenseFeature
        {
            get
            {
                return _liscenceFeature;
            }

            set
            {
                _liscenceFeature = value;
            }
        }

        /// <summary>
        /// Application Name For forword Compatibility
        /// </summary>
        public string ApplicationName
        {
            get
            {
                return _applicationName;
            }

            set
            {
                _applicationName = value;
            }
        }

        /// <summary>
        /// Maximum Number of Records
        /// </summary>
        public int MaxNumberOfRecords
        {
            get
            {
                return _maxNumberOfRecords;
            }

            set
            {
                _maxNumberOfRecords = value;
            }
        }
    }
}
