/*
 * Queues work passed to Invoke and runs it later on whichever thread calls Do. On construction it
 * makes the application folder the current directory, so relative paths resolve there.
 */
namespace FPVMacsideCore
{
    public class MacPlatform : PlatformTools
    {
        private ConcurrentQueue<Action> actions = new();

        public MacPlatform()
        {
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            Directory.CreateDirectory("patreons");
        }

        public override DirectoryInfo WorkingDirectory => new(".");
        public override string InstallerExtension => ".dmg";

        public override void Invoke(Action action) => actions.Enqueue(action);

        public void Do()
        {
            // Drains the queue until it is empty, including actions that earlier actions enqueue
            // during the same call.
            while (actions.TryDequeue(out var action))
                action();
        }
    }
}
