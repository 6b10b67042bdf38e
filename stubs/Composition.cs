// Stand-in for the Composition UI toolkit: keeps layers and nodes, raises clicks, draws nothing.
namespace Composition
{
    public abstract class PlatformTools
    {
        public abstract DirectoryInfo WorkingDirectory { get; }
        public abstract string InstallerExtension { get; }
        public abstract void Invoke(Action action);
    }

    public class Theme
    {
        public static Theme Current;
        public Color Background;

        public static void Initialise(DirectoryInfo directory, string name) => Current = DataTools.ReadXml<Theme>($"{directory.FullName}/themes/{name}.xml");
    }
}

namespace Composition.Input
{
    public class MouseInputEvent { }
}

namespace Composition.Text
{
    public static class BitmapFontLibrary
    {
        public static void Init(DirectoryInfo directory) => directory.CreateSubdirectory("bitmapfonts");
    }
}

namespace Composition.Nodes
{
    public class Node(string text = "", Action click = null)
    {
        public string Text = text;
        public bool Visible = true, Enabled = true;
        public float Alpha = 1;
        public List<Node> Children = [];
        public event Action<Input.MouseInputEvent> OnClick = mie => click?.Invoke();

        public void Click()
        {
            if (Visible && Enabled)
                OnClick?.Invoke(new Input.MouseInputEvent());
        }
    }

    public class MouseMenu(Layers.MenuLayer menuLayer) : Node
    {
        public bool TopToBottom;

        public void AddItem(string text, Action action) => Children.Add(new Node(text, () => { menuLayer.Root.Children.Remove(this); action(); }));
        public void Show(Node node) => menuLayer.Root.Children.Add(this);
    }
}

namespace Composition.Layers
{
    public class Layer(GraphicsDevice device)
    {
        public Node Root = new();
    }

    public class LayerStack : List<Layer>
    {
        public T GetLayer<T>() => this.OfType<T>().FirstOrDefault();
        public void AddAbove<T>(Layer layer) where T : Layer => Insert(IndexOf(GetLayer<T>()) + 1, layer);
        public void AddBelow<T>(Layer layer) where T : Layer => Insert(IndexOf(GetLayer<T>()), layer);
    }

    public class BackgroundLayer(GraphicsDevice device) : Layer(device);
    public class MenuLayer(GraphicsDevice device) : Layer(device);

    public class LoadingLayer(GraphicsDevice device) : Layer(device)
    {
        public WorkQueue WorkQueue = new();
        public bool BlockOnLoading;
    }

    public class PopupLayer(GraphicsDevice device, PlatformTools platformTools) : Layer(device)
    {
        public void PopupMessage(string text, Action ok = null) => Popup(text, ok, "OK");
        public void PopupConfirmation(string text, Action yes) => Popup(text, yes, "Yes", "No");

        private void Popup(string text, Action action, params string[] buttons) => platformTools.Invoke(() =>
        {
            var popup = new Node(text);
            foreach (var button in buttons)
                popup.Children.Add(new Node(button, () => { Root.Children.Remove(popup); if (button != "No") action?.Invoke(); }));
            Root.Children.Add(popup);
        });
    }
}
