/*
 * Drives the Mac game one frame at a time and checks its layers, database and files. Start resets
 * the files the game reads at startup (database.db, logins.json, and GeneralSettings.xml pointing
 * at a local test website), seeds saved records, builds the game and runs one frame. Until keeps
 * running frames until a condition holds, and Find searches the node trees by text prefix. All
 * tests share files in the working directory, so each begins with Start.
 */
using Composition.Nodes;
using FPVMacside;
using RaceLib;
using Xunit;

public class GameTests : IDisposable
{
    private const string Login = "{\"FPVTrackside\":\"x\"}";
    private static Event clubNight = new() { ID = new("11111111-1111-1111-1111-111111111111"), Name = "Club Night", Sync = true };
    private FPVMacsideGame game;

    /// <summary>
    /// Makes Assembly.GetEntryAssembly return the game's assembly under the test runner.
    /// </summary>
    static GameTests() => System.Reflection.Assembly.SetEntryAssembly(typeof(FPVMacsideGame).Assembly);

    private void Start(string logins = "{}", params BaseObject[] saved)
    {
        // Disposes any game from an earlier Start in the same test before its files are replaced.
        game?.Dispose();
        File.Delete("database.db");
        File.WriteAllText("logins.json", logins);
        File.WriteAllText("GeneralSettings.xml", "<GeneralSettings><WebsiteURL>http://127.0.0.1:8080</WebsiteURL></GeneralSettings>");
        // Only the Event and Patreon objects in saved are seeded; other types are ignored.
        new Database().Events.Insert(saved.OfType<Event>());
        new Database().Patreons.Insert(saved.OfType<Patreon>());
        game = new FPVMacsideGame();
        File.Delete("patreons/thumbsalice.png");
        game.RunOneFrame();
    }

    /// <summary>
    /// Each poll runs a frame so that queued platform work is applied. An exception from done
    /// counts as not yet, and ten seconds without success fails the test.
    /// </summary>
    private void Until(Func<bool> done) => Assert.True(SpinWait.SpinUntil(() => { game.RunOneFrame(); try { return done(); } catch { return false; } }, 10000));
    private void Until(string text) => Until(() => Find(text) != null);
    /// <summary>
    /// Depth-first prefix match returning the first hit in layer order, so "Login" also matches
    /// "Login to ...".
    /// </summary>
    private Node Find(string text, IEnumerable<Node> nodes = null) => (nodes ?? game.LayerStack.Select(layer => layer.Root)).Select(node => node.Text.StartsWith(text) ? node : Find(text, node.Children)).FirstOrDefault(found => found != null);

    public void Dispose() => game.Dispose();

    [Fact]
    public void Starts()
    {
        Start();
        Assert.Equal(20, Composition.Theme.Current.Background.R);
        // An empty logins.json makes LoginManager's deserialization throw. The entry point is
        // expected to log a JsonException to standard error rather than let it escape.
        File.WriteAllText("logins.json", "");
        var error = new StringWriter();
        Console.SetError(error);
        typeof(Program).Assembly.EntryPoint.Invoke(null, null);
        Assert.Contains("JsonException", error.ToString());
    }

    [Fact]
    public void RunsPlatformWork()
    {
        Start();
        var ran = false;
        // Invoke only queues the action, which runs on the next frame.
        game.Platform.Invoke(() => ran = true);
        game.RunOneFrame();
        Assert.True(ran);
    }

    [Fact]
    public void ClearsLogins()
    {
        Start(Login);
        Assert.Null(Find("Sync"));
    }

    [Fact]
    public void ChecksReleases()
    {
        Start();
        var exiting = false;
        game.Exiting += (sender, e) => exiting = true;
        Until("This release of FPVTrackside");
        // Children[0] is the popup's first button.
        Find("FPVTrackside is out of date. New Version is 2.0.0.1").Children[0].Click();
        game.RunOneFrame();
        Assert.True(exiting);
    }

    [Fact]
    public void DownloadsPatreons()
    {
        Start("{}", new Patreon { Name = "Old" });
        Until(() => File.Exists("patreons/thumbsalice.png") && string.Concat(new Database().Patreons.FindAll().Select(patreon => patreon.Name).Order()) == "AliceBob");
    }

    [Fact]
    public void ShowsEvents()
    {
        Start(Login, clubNight);
        Assert.NotNull(Find("Club Night"));
    }

    [Fact]
    public void LogsIn()
    {
        Start();
        Find("Login").Click();
        Find("Login to FPVTrackside (beta)").Click();
        var form = Find("Login to FPVTrackside");
        // Children 0, 1 and 2 are the username, password and Login nodes built by ShowLogin.
        form.Children[0].Text = form.Children[1].Text = "x";
        form.Children[2].Click();
        // SpinWait checks without running frames, so the form is expected to stay for a second
        // before Until runs frames.
        Assert.False(SpinWait.SpinUntil(() => Find(form.Text) == null, 1000));
        Until("Winter Cup");
    }

    [Fact]
    public void SyncsEvents()
    {
        Start(Login, clubNight);
        Find("Sync").Click();
        Assert.False(Find("Login").Enabled);
        Until("Winter Cup");
        Start(Login, clubNight);
        // After the first start, requests are redirected so the event download fails and its error
        // popup appears.
        Tools.GeneralSettings.Instance.WebsiteURL = "http://127.0.0.1:9";
        Find("Sync").Click();
        Until("Error downloading events");
    }

    [Fact]
    public void StartsEvent()
    {
        Start(Login, clubNight);
        Find("Club Night").Click();
        Assert.NotNull(game.LayerStack.GetLayer<UISync.SyncEventLayer>());
        Until(() => new Database().Pilots.Count() == 3);
        // A new ID gives a saved event the website does not know, so the race download fails.
        // clubNight is static, so the changed ID remains for tests that run later.
        clubNight.ID = Guid.NewGuid();
        Start(Login, clubNight);
        Find("Club Night").Click();
        Until("Error Synchronising event.");
    }
}
