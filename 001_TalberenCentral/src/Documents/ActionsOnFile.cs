namespace Talberen.Central.Documents
{
    /// <summary>
    /// What the current user may do with a transaction file.
    /// </summary>
    public class ActionsOnFile
    {
        public bool Run { get; set; }

        public bool Submit { get; set; }

        public bool Revise { get; set; }
    }
}
