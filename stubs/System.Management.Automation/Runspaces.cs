// Stand-in for the PowerShell runspace API (RunspaceFactory, Runspace, Pipeline, PSObject). No
// PowerShell engine runs under Mono: a pipeline takes its script and Invoke reports that there is
// no engine to run it.
using System;
using System.Collections.ObjectModel;

namespace System.Management.Automation
{
    public class PSObject
    {
    }
}

namespace System.Management.Automation.Runspaces
{
    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace()
        {
            return new Runspace();
        }
    }

    public class Runspace : IDisposable
    {
        public void Dispose()
        {
        }

        public void Open()
        {
        }

        public Pipeline CreatePipeline()
        {
            return new Pipeline();
        }
    }

    public class Pipeline
    {
        private readonly CommandCollection commands = new CommandCollection();

        public CommandCollection Commands
        {
            get { return commands; }
        }

        public Collection<PSObject> Invoke()
        {
            throw new PlatformNotSupportedException("No PowerShell engine is available to run: " + commands.Script);
        }
    }

    public class CommandCollection
    {
        internal string Script;

        public void AddScript(string scriptContents)
        {
            Script = scriptContents;
        }
    }
}
