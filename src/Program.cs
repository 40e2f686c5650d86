namespace Zenrerix.EventLog.Agent
{
    public static class Program
    {
        private static readonly Logger Logger = new("Main");
        private static readonly EventLogWatcher Watcher = new();

        public static void Main()
        {
            Logger.Info("Starting Zenrerix Eventlog Agent...");
            // Logging configuration must load before the watcher starts. If it fails, the agent
            // exits without watching.
            if (!Util.SetLoggingLevel())
            {
                Logger.Fatal("Failed to Start Zenrerix EventLog Agent, reason: configuration loading problem...");
                return;
            }

            Logger.Info("Logging Level setup done..");
            // Ctrl+C does not kill the agent: it stops the watcher, and Start returns once every
            // worker has written its cache.
            Console.CancelKeyPress += (_, e) =>
            {
                e.Cancel = true;
                Watcher.Stop();
            };
            // Start blocks for the whole life of the agent. The shutdown message is logged only
            // once it returns.
            Watcher.Start();
            Logger.Info("Zenrerix EventLog Agent has been shutdown...");
        }
    }
}
