/*
 * Stores and checks website logins for each SyncWith value, and runs website downloads for events
 * and races on a work queue. LoginManager loads a map of Basic authorization headers from
 * logins.json when constructed, rewrites that file after each successful login or clear, and
 * passes the saved header to a new EventSync through GetSync. EventSync's methods only enqueue
 * work. The download, database upsert and callback run later on the queue's thread under the given
 * WorkSet, so an exception marks that set failed instead of reaching the caller.
 */
using FPVWebsite;
using System.Text;

namespace ExternalData
{
    public interface ISync
    {
        void SyncEvents(WorkSet set, WorkQueue queue, Action<Event[], ISync> done);
        void SyncDownRoundRaces(WorkSet set, WorkQueue queue, EventManager eventManager);
    }

    public class EventSync(string authorization) : ISync
    {
        /// <summary>
        /// Every downloaded event is marked Sync = true before the upsert. done runs on the queue
        /// thread after the upsert, and is skipped if the download or upsert throws.
        /// </summary>
        public void SyncEvents(WorkSet set, WorkQueue queue, Action<Event[], ISync> done) => queue.Enqueue(set, "Downloading events", () =>
        {
            var events = FPVWebsiteSync.Get<Event[]>("sync/events", authorization);
            Array.ForEach(events, ev => ev.Sync = true);
            using (var db = new Database())
                db.Events.Upsert(events);
            done(events, this);
        });

        public void SyncDownRoundRaces(WorkSet set, WorkQueue queue, EventManager eventManager) => queue.Enqueue(set, "Downloading races", () =>
        {
            // eventManager.Event.ID is read when the item runs, not when it is enqueued. Races is
            // replaced even if the pilot upsert that follows fails.
            eventManager.Races = FPVWebsiteSync.Get<Race[]>("sync/races/" + eventManager.Event.ID, authorization);
            using (var db = new Database())
                db.Pilots.Upsert(eventManager.Races.SelectMany(race => race.Pilots));
        });
    }

    public class LoginManager
    {
        /// <summary>
        /// Assigned by the constructor, so the most recently constructed manager is the one
        /// returned.
        /// </summary>
        public static LoginManager Instance;
        public PlatformTools PlatformTools;
        private Dictionary<SyncWith, string> logins = [];

        public LoginManager(PlatformTools platformTools)
        {
            Instance = this;
            PlatformTools = platformTools;
            // A missing file leaves the empty map. A malformed file makes the constructor throw a
            // JsonException, which the Starts test expects to see logged.
            if (File.Exists("logins.json"))
                logins = JsonSerializer.Deserialize<Dictionary<SyncWith, string>>(File.ReadAllText("logins.json"));
        }

        public IEnumerable<SyncWith> SyncWiths => Enum.GetValues<SyncWith>();
        public IEnumerable<SyncWith> HasLogin => logins.Keys;

        public bool HasSavedUser(SyncWith syncWith) => logins.ContainsKey(syncWith);
        /// <summary>
        /// With no saved login, EventSync gets a null authorization, and Get then sends no
        /// Authorization header.
        /// </summary>
        public ISync GetSync(SyncWith syncWith) => new EventSync(logins.GetValueOrDefault(syncWith));
        /// <summary>
        /// &amp;&amp; short-circuits, so an unsaved service never reaches the network. A saved
        /// header that the site now rejects gives false but stays saved.
        /// </summary>
        public bool CheckLogin(SyncWith syncWith) => HasSavedUser(syncWith) && FPVWebsiteSync.Get<bool>("sync/login", logins[syncWith]);

        public bool Login(SyncWith syncWith, string username, string password)
        {
            // Builds an HTTP Basic header. For example, user "a" and password "b" give "Basic " +
            // base64("a:b") = "Basic YTpi".
            var authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password));
            // Only a header the site accepts is stored. Network or JSON errors throw out of Login.
            if (!FPVWebsiteSync.Get<bool>("sync/login", authorization))
                return false;
            logins[syncWith] = authorization;
            Save();
            return true;
        }

        public void ClearSavedLogins()
        {
            logins.Clear();
            Save();
        }

        /// <summary>
        /// Overwrites the whole file with the current map. Enum keys are written as their names, as
        /// in {"FPVTrackside":"..."}.
        /// </summary>
        private void Save() => File.WriteAllText("logins.json", JsonSerializer.Serialize(logins));
    }
}
