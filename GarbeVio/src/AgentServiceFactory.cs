namespace GarbeVio
{
    public static class AgentServiceFactory
    {
        private static IAgentService instance;

        /// <summary>
        /// The one agent service of this process.
        /// </summary>
        public static IAgentService GetInstance()
        {
            if (instance == null)
            {
                instance = new AgentService();
            }

            return instance;
        }
    }
}
