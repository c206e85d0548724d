using System.IO;

namespace WFAdminWeb.Models
{
    /// <summary>
    /// Takes the console output of an admin operation (Console.SetOut) so the command page can show it;
    /// ToString returns what was written.
    /// </summary>
    public class ConsoleWriter : StringWriter
    {
    }
}
