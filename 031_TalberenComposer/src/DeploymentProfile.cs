/*
 * Groups one deployment target's site and account settings with the variants and scripts that
 * deployment carries, each keyed by a string.
 */
using System.Collections.Generic;

namespace Talberen.Composer
{
    public class DeploymentProfile
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Status { get; set; }
        public string CENTRALsite { get; set; }
        public string CENTRALdomain { get; set; }
        public string CENTRALusername { get; set; }
        public string CENTRALpassword { get; set; }

        /// <summary>
        /// These two dictionaries are public fields rather than properties and stay null until
        /// assigned.
        /// </summary>
        public Dictionary<string, DeploymentVariant> DeploymentVariants;
        public Dictionary<string, DeploymentScript> DeploymentScripts;
    }
}
