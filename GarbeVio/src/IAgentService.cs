namespace GarbeVio
{
    /// <summary>
    /// The agent's work behind the Windows service: Service1 forwards each service event to it, and
    /// an interactive run drives it from the console.
    /// </summary>
    public interface IAgentService
    {
        void OnStart(string[] args);

        void OnStop();

        void OnCustomCommand(int command);

        void RunAsConsole(string[] args);
    }
}
