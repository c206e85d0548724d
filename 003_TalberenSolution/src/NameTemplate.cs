/*
 * Named template with a template string and a seed value, identified by the Id inherited from its
 * base class. NameTemplateCollection finds it by that Id or by name.
 */
namespace Talberen.Solution
{
    public class NameTemplate: GuidIdentifiableCommon, INameTemplate
    {
        private string _name;
        private string _template;
        private string _seedValue;

        /// <summary>
        /// Leaves all three strings null.
        /// </summary>
        public NameTemplate()
        {			
        }

        public NameTemplate(string Name, string Template, string SeedValue)
        {
            _name = Name;
            _template = Template;
            _seedValue = SeedValue;
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public string Template
        {
            get { return _template; }
            set { _template = value; }
        }

        public string SeedValue
        {
            get { return _seedValue; }
            set { _seedValue = value; }
        }
    }
}
