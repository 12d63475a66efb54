// Stand-in for System.Management.Automation (PowerShell): PowerShell, RunspaceInvoke and the
// Runspaces namespace (Runspace, RunspaceFactory, RunspaceConfiguration, InitialSessionState,
// Pipeline, Command, CommandParameter, PipelineReader). Commands run on the host state through
// the cmdlets in Cmdlets.cs; a runspace keeps its own sign-in (Connect-MsolService) for all of
// its pipelines.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation.Runspaces;

namespace System.Management.Automation
{
    public sealed class PowerShell : IDisposable
    {
        private readonly ShellSession session = new ShellSession();
        private readonly List<ErrorRecord> errors = new List<ErrorRecord>();
        private Command command;

        private PowerShell() { }

        public static PowerShell Create()
        {
            return new PowerShell();
        }

        public PowerShell AddCommand(string cmdlet)
        {
            // Replaces any command added before, so Invoke runs only the last one, whereas the
            // real AddCommand appends each command to one pipeline.
            command = new Command(cmdlet);
            return this;
        }

        public PowerShell AddParameter(string parameterName, object value)
        {
            command.Parameters.Add(new CommandParameter(parameterName, value));
            return this;
        }

        /// <summary>Non-terminating errors go to the error stream (which the callers do not read).</summary>
        public Collection<PSObject> Invoke()
        {
            return Cmdlets.Invoke(session, command, errors);
        }

        public void Dispose() { }
    }

    public class RunspaceInvoke
    {
        public RunspaceInvoke(Runspace runspace) { }
    }
}

namespace System.Management.Automation.Runspaces
{
    public class RunspaceConfiguration
    {
        public static RunspaceConfiguration Create()
        {
            return new RunspaceConfiguration();
        }
    }

    public class InitialSessionState
    {
        public static InitialSessionState CreateDefault()
        {
            return new InitialSessionState();
        }

        /// <summary>The host's cmdlets load on first use, as PowerShell's module autoloading does.</summary>
        public void ImportPSModule(string[] name) { }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace(RunspaceConfiguration runspaceConfiguration)
        {
            return new Runspace();
        }

        public static Runspace CreateRunspace(InitialSessionState initialSessionState)
        {
            return new Runspace();
        }
    }

    public class Runspace : IDisposable
    {
        internal readonly ShellSession Session = new ShellSession();

        public void Open() { }

        public void Close()
        {
            Session.SignedIn = null;
        }

        public Pipeline CreatePipeline()
        {
            return new Pipeline(this);
        }

        public void Dispose()
        {
            Close();
        }
    }

    public class Pipeline
    {
        private readonly Runspace runspace;
        private readonly List<ErrorRecord> errors = new List<ErrorRecord>();

        internal Pipeline(Runspace runspace)
        {
            this.runspace = runspace;
            Error = new PipelineReader<object>(errors);
        }

        public CommandCollection Commands { get; } = new CommandCollection();

        public PipelineReader<object> Error { get; }

        /// <summary>Runs the commands in turn; errors they write are left in Error.</summary>
        public Collection<PSObject> Invoke()
        {
            var results = new Collection<PSObject>();
            // Each command runs on its own with no input from the one before, and only the last
            // command's output is returned, whereas a real pipeline feeds each command's output
            // into the next.
            foreach (var command in Commands)
                results = Cmdlets.Invoke(runspace.Session, command, errors);
            return results;
        }
    }

    public class PipelineReader<T>
    {
        private readonly List<ErrorRecord> items;

        internal PipelineReader(List<ErrorRecord> items)
        {
            this.items = items;
        }

        public int Count { get { return items.Count; } }

        public bool EndOfPipeline { get { return items.Count == 0; } }

        public T Read()
        {
            object item = items[0];
            items.RemoveAt(0);
            return (T)item;
        }
    }

    public sealed class CommandCollection : Collection<Command> { }

    public sealed class CommandParameterCollection : Collection<CommandParameter> { }

    public sealed class Command
    {
        public Command(string command) : this(command, false) { }

        public Command(string command, bool isScript)
        {
            CommandText = command;
            IsScript = isScript;
        }

        public string CommandText { get; }

        public bool IsScript { get; }

        public CommandParameterCollection Parameters { get; } = new CommandParameterCollection();
    }

    public sealed class CommandParameter
    {
        /// <summary>A switch parameter.</summary>
        public CommandParameter(string name) : this(name, null) { }

        public CommandParameter(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public object Value { get; }
    }
}
