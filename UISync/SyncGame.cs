/*
 * Extends the base game with event syncing against online services and a startup check for newer
 * releases. LoadContent creates the shared login manager and puts a login layer below the loading
 * layer, and that layer's Complete event starts an event sync when the event selector is open.
 * Login checks and sync downloads are queued as work items on the loading layer's work queue,
 * grouped into WorkSets whose OnError handler shows a popup. Startup clears saved logins when the
 * database has no events, then queues the release check and a background download of Patreons
 * records and thumbnails.
 */
using Composition;
using Composition.Input;
using Composition.Layers;
using Composition.Nodes;
using ExternalData;
using FPVWebsite;
using RaceLib;
using System;
using System.IO;
using System.Linq;
using Tools;
using UI;
using UI.Nodes;

namespace UISync
{
    public abstract class SyncGame : BaseGame
    {
        private LoginManager loginManager;
        private bool hasCheckedReleases = false;
        public SyncGame(Composition.PlatformTools platformTools) : base(platformTools)
        {
        }

        /// <summary>
        /// Settings and theme are set up before base.LoadContent, and loginManager is created first
        /// so it exists for the rest of the game. The login layer is built afterwards because it
        /// needs loadingLayer's work queue and a LoadingLayer on the stack to go below.
        /// </summary>
        protected override void LoadContent()
        {
            GeneralSettings.Initialise();
            Theme.Initialise(this.PlatformTools.WorkingDirectory, "Dark");
            loginManager = new LoginManager(this.PlatformTools);
            base.LoadContent();
            var layer = new LoginLayer(this.GraphicsDevice, loginManager, loadingLayer.WorkQueue);
            layer.Complete += LoginComplete;
            this.LayerStack.AddBelow<LoadingLayer>(layer);
        }

        public override void Startup()
        {
            using (var db = new Database())
            {
                // Saved logins are only kept while the local database holds at least one event.
                if (!db.Events.FindAll().Any())
                {
                    loginManager.ClearSavedLogins();
                }
            }
            CheckReleases(PlatformTools.InstallerExtension);

            base.Startup();
        }

        protected override void CreateEventLayer(EventManager eventManager)
        {
            // If LoginManager.Instance is null the event layer is given a null sync.
            ISync sync = null;
            if (LoginManager.Instance != null)
                sync = LoginManager.Instance.GetSync(eventManager.Event.SyncWith);

            eventLayer = new SyncEventLayer(this, this.GraphicsDevice, eventManager, sync);
            // The layer starts fully transparent.
            eventLayer.Root.Alpha = 0;
            this.LayerStack.AddAbove<BackgroundLayer>(eventLayer);

            // A TestLayer, if one is on the stack, is pointed at the new event layer.
            var testLayer = this.LayerStack.GetLayer<TestLayer>();
            if (testLayer != null)
                testLayer.EventLayer = eventLayer;
        }

        private void LoginComplete(bool loggedIn)
        {


            // A sync only starts when the event selector is on the stack and the login succeeded.
            if (this.LayerStack.GetLayer<EventSelectorLayer>() != null)
            {
                if (loggedIn)
                {
                    SyncEvents();
                }

            }

        }

        void SyncEvents()
        {
            // All sync targets share this one WorkSet, so a failure in any queued item shows the
            // error popup and reopens the selector.
            var set = new WorkSet();

            set.OnError += (wi, e) =>
            {
                this.LayerStack.GetLayer<PopupLayer>().PopupMessage("Error downloading events", ShowEventSelector);
                ShowEventSelector();
            };

            foreach (var syncWith in loginManager.SyncWiths)
            {
                // Only targets with a saved user are synced. For each one a login check is queued
                // before its event download on the same queue, and the download's callback reopens
                // the selector.
                if (loginManager.HasSavedUser(syncWith))
                {
                    CheckLogin(syncWith, set, loadingLayer.WorkQueue);
                    loginManager.GetSync(syncWith).SyncEvents(set, loadingLayer.WorkQueue,(ev,e) => ShowEventSelector());
                }
            }

        }
        public override void ShowEventSelector()
        {
            base.ShowEventSelector();
            var selector = this.LayerStack.GetLayer<EventSelectorLayer>();

            // The sync button is shown only when at least one login exists, and the login button
            // is always shown.
            selector.Editor.SyncButton.Visible = loginManager.HasLogin.Any();
            selector.Editor.LoginButton.Visible = true;

            selector.Editor.AlignVisibleButtons();


            selector.Editor.SyncButton.OnClick += SyncButton_OnClick;
            selector.Editor.LoginButton.OnClick += (mie) =>
            {
                MouseMenu menu = new MouseMenu(this.LayerStack.GetLayer<MenuLayer>());
                menu.TopToBottom = false;
                // The menu gets one login entry for each sync target.
                foreach (var syncWith in loginManager.SyncWiths)
                {
                    menu.AddItem($"Login to {syncWith.ToString()} (beta)", () => { Login(syncWith); });
                }
                menu.Show(selector.Editor.LoginButton);
            };
        }
        public void Login(SyncWith syncWith)
        {
            var layer = LayerStack.GetLayer<LoginLayer>();
            layer.ShowLogin(syncWith);
        }

        private void SyncButton_OnClick(MouseInputEvent mie)
        {
            var layer = this.LayerStack.GetLayer<EventSelectorLayer>();
            // Buttons are disabled and pending edits saved before the sync reads the events.
            layer.Editor.DisableButtons();
            layer.Editor.SaveChanges();
            SyncEvents();
        }

        protected override void OnStartEvent(EventManager eventManager, Event selected)
        {
            if (selected.Sync)
            {

                try
                {
                    // The login is checked at once here. Only if that passes are a second login
                    // check and the round and race download queued on a new WorkSet, whose errors
                    // go to ErrorSyncingEvent.
                    if (loginManager.CheckLogin(selected.SyncWith))
                    {


                        var set = new WorkSet();
                        set.OnError += ErrorSyncingEvent;
                        CheckLogin(selected.SyncWith, set, loadingLayer.WorkQueue);
                      
                        loginManager.GetSync(selected.SyncWith).SyncDownRoundRaces(set, loadingLayer.WorkQueue, eventManager);
                    }

                    
                }
                catch (Exception e)
                {
                    // Failures are logged and the event still starts through the base call below.
                    Logger.Sync.LogException(this, e);
                }
            }
            base.OnStartEvent(eventManager, selected);
        }

        public void ErrorSyncingEvent(WorkItem workItem, Exception exception)
        {
            this.LayerStack.GetLayer<PopupLayer>().PopupMessage("Error Synchronising event.");
        }

        private void CheckLogin(SyncWith syncWith, WorkSet syncSet, WorkQueue queue)
        {
            queue.Enqueue(syncSet, "Login", () =>
            {
                loginManager.CheckLogin(syncWith);

            });
        }

        private void CheckReleases(string extension)
        {
            // The guard makes the release check and Patreons download run at most once per
            // instance, even if Startup runs again.
            if (hasCheckedReleases)
                return;

            hasCheckedReleases = true;
            loadingLayer.WorkQueue.Enqueue("Checking for newer version", () =>
            {
                loadingLayer.BlockOnLoading = false;
                var pilotCount = 0;
                using (var db = new Database())
                {
                    // The count of distinct pilot names is passed to GetReleases.
                    pilotCount = db.Pilots.FindAll().Select(p => p.Name).Distinct().Count();
                }
                var releases = FPVWebsiteSync.GetReleases(pilotCount).ToArray();
               
                if (!releases.Any())
                    return;

                var version = System.Reflection.Assembly.GetEntryAssembly().GetName().Version;

                foreach (var release in releases)
                {
                    var available = release.FileVersions.OrderByDescending(r => r.MinorRevision).FirstOrDefault();
                    if (available != null)
                    {

                        if (release.Installers.Windows.Any(r => r.EndsWith(extension)))
                        {

                            if (available > version)
                            {
                                LayerStack.GetLayer<PopupLayer>().PopupConfirmation($"FPVTrackside is out of date. New Version is {available.ToString()}. \nDownload Now?", DownloadsPage);
                                break;
                            }
                        }
                    }


                }

                var noRevision = new Version(version.Major, version.Minor, version.Build);
                // The first release with the running build's Major number decides whether this
                // release is disabled.
                var currentVersion = releases.FirstOrDefault(r => r.Version.Major == noRevision.Major);
                if (currentVersion != null && currentVersion.Disabled)
                {
                    this.LayerStack.GetLayer<PopupLayer>().PopupMessage("This release of FPVTrackside has been disabled. Please visit the FPVTrackside website for more information", DownloadsPage);

                }

                loadingLayer.BlockOnLoading = true;
            });

            Background.Enqueue("Downloading Patreons", () =>
            {
                var pats = FPVWebsiteSync.GetPatreons().ToArray();
                // Old Patreons rows are replaced only when the download returns entries, so an
                // empty result keeps the stored ones.
                if (pats.Any())
                {
                    using (var db = new Database())
                    using (var web = new System.Net.WebClient())
                    {
                        db.Patreons.Delete(db.Patreons.FindAll());
                        foreach (var pat in pats)
                        {
                            var patreon = pat.Convert(db);
                            patreon.ThumbFilename = GetThumbFilename(PlatformTools.WorkingDirectory, patreon.ID, patreon.ThumbURL);
                            // A thumbnail is downloaded only when its file is missing and a URL is
                            // set.
                            if (!File.Exists(patreon.ThumbFilename) && !string.IsNullOrEmpty(patreon.ThumbURL))
                            {
                                var url = new Uri(patreon.ThumbURL);
                                web.DownloadFile(url, patreon.ThumbFilename);
                            }
                            db.Patreons.Upsert(patreon);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Builds a local name from the URL's last three path segments with slashes removed. For
        /// /a/b/c.png the segments are "/", "a/", "b/" and "c.png", so skipping 4 - 3 = 1 gives
        /// "abc.png" under patreons. A URL with fewer than three segments uses the id instead, and
        /// an empty URL returns an empty string.
        /// </summary>
        static string GetThumbFilename(DirectoryInfo workingDir, Guid id, string thumbURL)
        {
            string filename = "";
            if (string.IsNullOrEmpty(thumbURL))
                return filename;

            var url = new Uri(thumbURL);
            var seg = url.Segments.Length - 3;

            if (seg >= 0)
            {
                foreach (var segment in url.Segments.Skip(seg))
                    filename += segment.Replace("/", "");
            }
            else
            {


                filename = id.ToString();
            }
            return Path.Combine(workingDir.FullName, "patreons/" + filename);
        }

        private void DownloadsPage()
        {
            // The game exits after the downloads page opens in the browser.
            DataTools.StartBrowser("https://racetiming.example/index.php?page=pages/Download.php");
           
            this.Exit();
        }
    }
}
