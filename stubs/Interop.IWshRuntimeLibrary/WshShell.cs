// Stand-in for the Windows Script Host object model (IWshRuntimeLibrary): shortcuts only.
// A shortcut is saved as a freedesktop.org desktop entry at the path it was created for.
using System.IO;

namespace IWshRuntimeLibrary
{
    public interface WshShell
    {
        object CreateShortcut(string PathLink);
    }

    public class WshShellClass : WshShell
    {
        public object CreateShortcut(string PathLink)
        {
            return new WshShortcut(PathLink);
        }
    }

    public interface IWshShortcut
    {
        string TargetPath { get; set; }
        string WorkingDirectory { get; set; }
        string Description { get; set; }
        string IconLocation { get; set; }
        void Save();
    }

    internal class WshShortcut : IWshShortcut
    {
        private readonly string fullName;

        public WshShortcut(string pathLink)
        {
            fullName = pathLink;
        }

        public string TargetPath { get; set; }
        public string WorkingDirectory { get; set; }
        public string Description { get; set; }
        public string IconLocation { get; set; }

        public void Save()
        {
            File.WriteAllText(fullName, "[Desktop Entry]\nType=Application\nName=" + Path.GetFileNameWithoutExtension(fullName)
                + "\nExec=" + TargetPath + "\nPath=" + WorkingDirectory + "\nComment=" + Description + "\nIcon=" + IconLocation + "\n");
        }
    }
}
