/*
 * Builds the game's layer stack and switches between the event selector and an event view. In
 * MonoGame, base.Initialize runs LoadContent before Startup, so the fixed layers exist when
 * Startup shows the selector above the background layer. Picking an event removes the selector and
 * inserts an event layer in the same place; subclasses can override each step. LoginLayer runs the
 * website login on a work queue and reports the result back through PlatformTools.Invoke.
 */
using Composition.Layers;
using UI.Nodes;

namespace UI
{
    public class BaseGame : Game
    {
        public PlatformTools PlatformTools;
        public LayerStack LayerStack = [];
        public WorkQueue Background = new();
        protected LoadingLayer loadingLayer;
        protected EventLayer eventLayer;

        public BaseGame(PlatformTools platformTools)
        {
            PlatformTools = platformTools;
            // The manager registers itself with the game's services, so the instance need not be
            // kept.
            new GraphicsDeviceManager(this);
        }

        protected override void Initialize()
        {
            // Startup must follow base.Initialize. Otherwise AddAbove<BackgroundLayer> would find
            // no background layer.
            base.Initialize();
            Startup();
        }

        /// <summary>
        /// This order fixes the stacking: layers added with AddAbove&lt;BackgroundLayer&gt; go
        /// directly above the background, below the loading, menu and popup layers.
        /// </summary>
        protected override void LoadContent() => LayerStack.AddRange([new BackgroundLayer(GraphicsDevice), loadingLayer = new(GraphicsDevice), new MenuLayer(GraphicsDevice), new PopupLayer(GraphicsDevice, PlatformTools)]);

        public virtual void Startup() => ShowEventSelector();

        protected override void Draw(GameTime gameTime) => GraphicsDevice.Clear(Theme.Current.Background);

        public virtual void ShowEventSelector()
        {
            // Removing any existing selector first means only one is shown. With none,
            // Remove(null) just returns false.
            LayerStack.Remove(LayerStack.GetLayer<EventSelectorLayer>());
            // Each selection gets a fresh EventManager.
            LayerStack.AddAbove<BackgroundLayer>(new EventSelectorLayer(GraphicsDevice, selected => OnStartEvent(new EventManager(), selected)));
        }

        protected virtual void OnStartEvent(EventManager eventManager, Event selected)
        {
            LayerStack.Remove(LayerStack.GetLayer<EventSelectorLayer>());
            eventManager.Event = selected;
            CreateEventLayer(eventManager);
        }

        protected virtual void CreateEventLayer(EventManager eventManager) => LayerStack.AddAbove<BackgroundLayer>(eventLayer = new(GraphicsDevice, eventManager));
    }

    public class EventSelectorLayer : Layer
    {
        public EventEditor Editor;

        public EventSelectorLayer(GraphicsDevice device, Action<Event> start) : base(device) => Root.Children.Add(Editor = new(start));
    }

    public class LoginLayer(GraphicsDevice device, LoginManager loginManager, WorkQueue workQueue) : Layer(device)
    {
        public event Action<bool> Complete;

        public void ShowLogin(SyncWith syncWith)
        {
            Node form = new($"Login to {syncWith}"), username = new(), password = new();
            // Login runs on the work queue so the network call stays off the UI thread, and the
            // result returns through PlatformTools.Invoke. Because && short-circuits, a failed
            // login reports false and keeps the form, while a success removes the form and reports
            // whether it was removed. If Login throws, Complete never fires.
            form.Children.AddRange([username, password, new("Login", () => workQueue.Enqueue("Login", () => { var loggedIn = loginManager.Login(syncWith, username.Text, password.Text); loginManager.PlatformTools.Invoke(() => Complete?.Invoke(loggedIn && Root.Children.Remove(form))); }))]);
            Root.Children.Add(form);
        }
    }

    public class EventLayer(GraphicsDevice device, EventManager eventManager) : Layer(device);

    public class TestLayer(GraphicsDevice device) : Layer(device)
    {
        public EventLayer EventLayer;
    }
}

namespace UI.Nodes
{
    public class EventEditor : Node
    {
        public Node SyncButton = new("Sync"), LoginButton = new("Login");
        private Event[] events;

        public EventEditor(Action<Event> start)
        {
            using (var db = new Database())
                events = db.Events.FindAll().ToArray();
            // One button per stored event, followed by Sync and Login.
            Children.AddRange([.. events.Select(selected => new Node(selected.Name, () => start(selected))), SyncButton, LoginButton]);
        }

        /// <summary>
        /// Hidden nodes are removed from Children, not just skipped.
        /// </summary>
        public void AlignVisibleButtons() => Children.RemoveAll(node => !node.Visible);
        public void DisableButtons() => SyncButton.Enabled = LoginButton.Enabled = false;

        /// <summary>
        /// Writes back the array loaded at construction, including edits made to those objects.
        /// </summary>
        public void SaveChanges()
        {
            using (var db = new Database())
                db.Events.Upsert(events);
        }
    }
}
