namespace ZenteVex.WorkFlow {
    using System;

    /// <summary>
    /// Factory for getting Performers.
    /// </summary>
    public class WFPerformerFactory {
        /// <summary>
        /// Gets an instance of Perfomer.
        /// </summary>
        /// <param name="theType">Type of Performer.</param>
        /// <param name="theProcessId">Process Id of Performer.</param>
        /// <param name="thePerformerDefName">Name of the Peroformer Definition.</param>
        /// <param name="theName">Name of the Performer.</param>
        /// <param name="theEmail">Email of the Performer.</param>
        /// <param name="theFullName">Full name of the Performer.</param>
        /// <param name="theKey">Lookup Key of the Performer.</param>
        /// <returns>The <see cref="IPerformer"/> object with the parameters.</returns>
        public static IPerformer GetPerformer(int theType, long theProcessId, string thePerformerDefName, string theName, string theEmail, string theFullName, string theKey) {
            // theType is ignored; every call returns a WFPerformer whatever type is passed.
            return new WFPerformer(theProcessId, thePerformerDefName, theName, theEmail, theFullName, theKey);
        }
    }
}
