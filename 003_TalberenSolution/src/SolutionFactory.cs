using System.IO;
using System.Collections;

namespace Talberen.Solution
{
    public class SolutionFactory
    {
        /// <summary>
        /// Creates the temp directory if missing, expands the archive into it, then loads
        /// solution.xml from there, so the archive must contain that file at its root.
        /// </summary>
        public static ISolutionModel Create(string theTempDirectory, string theSolutionFilePath)
        {
            // Make the temp directory.
            DirectoryInfo aTempDirectory = new DirectoryInfo(theTempDirectory);
            if (!aTempDirectory.Exists) aTempDirectory.Create();

            // Expand the cab.
            SolutionUtility.ExpandCab(theTempDirectory, theSolutionFilePath);

            // Create the solution model.
            return Create(theTempDirectory);

        }
        
        /// <summary>
        /// Builds a new model from a version and replacement table instead of reading stored XML;
        /// Update runs before the model is returned.
        /// </summary>
        public static ISolutionModel Create(SolutionVersion theVersion, string theTempDirectory, Hashtable theReplacements)
        {
            // Create the model.
            SolutionModel aModel = new SolutionModel(theVersion, theTempDirectory, theReplacements);
            
            // Update the model.
            aModel.Update();

            // Return the model.
            return aModel;
        }

        /// <summary>
        /// Expects solution.xml directly inside the directory; File.ReadAllText throws if it is
        /// absent.
        /// </summary>
        public static ISolutionModel Create(string theTempDirectory)
        {
            // Read the solution file.
            string aSolutionXml = File.ReadAllText(Path.Combine(theTempDirectory, "solution.xml"));

            // Deserialize the solution.
            SolutionModel aModel = (SolutionModel)SolutionUtility.Deserialize(typeof(SolutionModel), aSolutionXml);

            // Set the need settings.
            aModel.SolutionDirectory = theTempDirectory;
            
            // Set the transaction scripts directory.
            aModel.TransactionScripts.TransactionScriptsDirectory = Path.Combine(theTempDirectory, "transaction");
            // Script and WSDL directories point into the temp directory, so they become invalid
            // once that directory is removed.
            aModel.QueryScripts.QueryScriptsDirectory = Path.Combine(theTempDirectory, "query");
            aModel.GetThirdPartyWebservicesModel().WSDLFilesDirectory = Path.Combine(theTempDirectory, "wsdl");

            // Fix up the stuff that doesn't serialize easily.
            aModel.DeserializationSetup();

            // Return the model.
            return aModel;
        }

        /// <summary>
        /// Works from XML alone: no solution directory or script directories are set, and
        /// FastDeserializationSetup replaces the fuller DeserializationSetup.
        /// </summary>
        public static ISolutionModel FastCreate( string theXml)
        {
            // Deserialize the solution.
            SolutionModel aModel = (SolutionModel)SolutionUtility.Deserialize(typeof(SolutionModel), theXml);

            // Fix up the references all over the place.
            aModel.FastDeserializationSetup();

            // Return the model.
            return aModel;
        }
    }
}
