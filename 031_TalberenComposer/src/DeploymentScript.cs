/*
 * Plain holder of per-script deployment settings, the value type of
 * DeploymentProfile.DeploymentScripts, with no behavior of its own.
 */
namespace Talberen.Composer
{
    /* Contains Script specific parameters */
    public class DeploymentScript
    {
        public string ScriptName { get; set; }
        public string Name { get; set; }
        public string sapServer { get; set; }
        public bool isSystemPost { get; set; }
        public string userName { get; set; }
        public string source { get; set; }
    }
}
