/*
 * Holds the stored value of one deployment variant together with its disposition.
 * DeploymentProfile.Load marks an entry Deleted when its variant vanishes from a scan and creates
 * a fresh Current entry when it returns. The properties and Get methods read the same two fields,
 * and the parameterless constructor serves XML deserialization.
 */
namespace Talberen.Solution
{
    public class DeploymentProfileEntry : IDeploymentProfileEntry
    {
        private DeploymentProfileEntryDisposition disposition;
        private string entryValue;

        public DeploymentProfileEntry()
        {
        }

        public DeploymentProfileEntry(DeploymentProfileEntryDisposition theDisposition,
                                      string theValue)
        {
            disposition = theDisposition;
            entryValue = theValue;
        }

        public DeploymentProfileEntryDisposition Disposition
        {
          get
          {
            return disposition;
          }

          set
          {
            disposition = value;
          }
        }

        public string Value
        {
          get
          {
            return entryValue;
          }

          set
          {
            entryValue = value;
          }
        }

        public DeploymentProfileEntryDisposition GetDisposition()
        {
            return disposition;
        }

        public string GetValue()
        {
            return entryValue;
        }
    }
}
