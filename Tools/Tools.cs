/*
 * Shared helpers: logging to standard error, settings loaded from GeneralSettings.xml, XML
 * reading, and a background work queue. WorkQueue starts one background thread in its constructor,
 * which runs items one at a time in the order they were added. Items share a WorkSet, so once one
 * throws, the remaining items of that set are skipped and the set's OnError is told about that
 * single failure.
 */
using System.Diagnostics;
using System.Xml.Serialization;

namespace Tools
{
    public class Logger
    {
        public static Logger UI = new(), Sync = new();

        public void LogException(object sender, Exception e) => Console.Error.WriteLine($"{sender}: {e}");
    }

    public class GeneralSettings
    {
        public static GeneralSettings Instance;
        public string WebsiteURL = "https://racetiming.example";

        /// <summary>
        /// Uses defaults when the file is absent. Fields missing from the XML keep their initial
        /// values.
        /// </summary>
        public static void Initialise() => Instance = File.Exists("GeneralSettings.xml") ? DataTools.ReadXml<GeneralSettings>("GeneralSettings.xml") : new();
    }

    public static class DataTools
    {
        public static void StartBrowser(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

        public static T ReadXml<T>(string filename) => (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(File.ReadAllText(filename)));
    }

    public record WorkItem(string Name, WorkSet WorkSet, Action Action);

    public class WorkSet
    {
        public Action<WorkItem, Exception> OnError;
        public bool Failed;
    }

    public class WorkQueue : BlockingCollection<WorkItem>
    {
        /// <summary>
        /// The thread is a background thread, so it does not keep the process alive. It blocks
        /// waiting for items for the life of the queue.
        /// </summary>
        public WorkQueue() => new Thread(Run) { IsBackground = true }.Start();

        /// <summary>
        /// Each item gets its own WorkSet, so a failure here never cancels other work.
        /// </summary>
        public void Enqueue(string name, Action action) => Enqueue(new(), name, action);
        public void Enqueue(WorkSet set, string name, Action action) => Add(new(name, set, action));

        private void Run()
        {
            // Failed is checked as each item is taken. Items of a failed set that are already
            // queued are dropped without logging or OnError.
            foreach (var item in GetConsumingEnumerable().Where(item => !item.WorkSet.Failed))
            {
                try
                {
                    item.Action();
                }
                catch (Exception e)
                {
                    Logger.UI.LogException(item.Name, e);
                    item.WorkSet.Failed = true;
                    // OnError runs on the queue thread, not on the thread that enqueued the item.
                    item.WorkSet.OnError?.Invoke(item, e);
                }
            }
        }
    }
}
