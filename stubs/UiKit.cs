// Stand-in for the maker's UI library (UiKit), a plain stand-in with no drawing: it keeps a tree of
// elements (windows, rows, texts, buttons, toggles, images), the settings blocks and the top-bar
// buttons. For the host it prints what is visible as text, clicks a button or flips a toggle by its
// text, and sends pointer and scroll events to the open image.
using System.Text;
using MelsaNex.UiKit.Custom;
using MelsaNex.UiKit.Native;
using UnityEngine;

namespace MelsaNex.UiKit
{
    public static class UiKit
    {
        internal static readonly List<UiWindow> Open = new();
        internal static readonly List<SettingsBlockHandle> Blocks = new();
        internal static readonly List<TopBarButton> Bar = new();
        private static Vector2 _last;

        public static UiScope CreateScope(string id) => new(id);

        /// <summary>Everything visible, as text: the top bar, the settings blocks, then each open window.</summary>
        public static string Describe()
        {
            var sb = new StringBuilder();
            sb.AppendLine("top bar: " + string.Join(" ", Bar.Where(b => b.Visible).Select(b => $"[{b.Text}]" + (b.Selected ? "*" : ""))));
            foreach (var b in Blocks.OrderBy(b => b.Spec.Order))
            {
                sb.AppendLine($"settings ({b.Spec.Page}): {b.Spec.Title}");
                foreach (var row in b.Rows) sb.AppendLine("  " + row.Describe());
            }
            foreach (var w in Open)
            {
                sb.AppendLine($"== {w.TitleText} ==");
                foreach (var line in w.TitleBar.Lines(0)) sb.AppendLine("  " + line);
                foreach (var line in w.Body.Lines(0)) sb.AppendLine(line);
            }
            return sb.ToString().TrimEnd();
        }

        /// <summary>Clicks the <paramref name="n"/>th visible button with this text (top bar, settings, then windows). False when there is none.</summary>
        public static bool Click(string text, int n = 1)
        {
            var all = Bar.Where(b => b.Visible && b.Text == text).Select(b => b.Click)
                .Concat(Blocks.SelectMany(b => b.Rows).SelectMany(r => r.Buttons).Where(b => b.text == text).Select(b => b.click))
                .Concat(Open.SelectMany(w => w.TitleBar.Visible().Concat(w.Body.Visible())).OfType<UiButton>().Where(b => b.Label == text).Select(b => b.OnClick))
                .ToList();
            if (n < 1 || n > all.Count) return false;
            all[n - 1]();
            return true;
        }

        /// <summary>Flips the first visible toggle with this label (settings, then windows). False when there is none.</summary>
        public static bool Flip(string label)
        {
            if (Blocks.SelectMany(b => b.Rows).FirstOrDefault(r => r.Toggle != null && r.Label == label) is { } row)
            {
                bool v = !row.Value;
                row.Toggle!(v);
                row.SetValue(v);
                return true;
            }
            if (Open.SelectMany(w => w.Body.Visible()).OfType<UiToggle>().FirstOrDefault(t => t.Label == label) is not { } toggle) return false;
            toggle.Set(!toggle.Value);
            return true;
        }

        /// <summary>The visible image of the front-most open window that has one.</summary>
        public static UiImage? Image => Open.AsEnumerable().Reverse().SelectMany(w => w.Body.Visible()).OfType<UiImage>().FirstOrDefault();

        /// <summary>A pointer event on the open image, at (x, y) pixels from its top-left corner; Delta is the move since the last event.</summary>
        public static bool Pointer(UiPointerKind kind, float x, float y, int button = 0)
        {
            if (Image is not { } image) return false;
            var at = new Vector2(x, y);
            var e = new UiPointerEvent { Kind = kind, Button = button, Position = at, Delta = kind == UiPointerKind.Drag ? at - _last : Vector2.zero };
            _last = at;
            image.Pointer?.Invoke(e);
            return true;
        }

        /// <summary>Scroll steps (positive: up) over the open image.</summary>
        public static bool Scroll(float steps)
        {
            if (Image is not { } image) return false;
            image.Scrolled?.Invoke(steps);
            return true;
        }
    }

    public sealed class UiScope(string id)
    {
        public string Id { get; } = id;
        public NativeUi Native { get; } = new();
        public CustomUi Custom { get; } = new();
    }
}

namespace MelsaNex.UiKit.Native
{
    public enum SettingsPage { General, Modding }

    public sealed class SettingsBlockSpec
    {
        public string Id = "";
        public SettingsPage Page;
        public string Title = "";
        public int Order;
        public Action<SettingsBlockHandle>? Build;
    }

    /// <summary>The game's own UI: its Settings window and its top bar.</summary>
    public sealed class NativeUi
    {
        public SettingsUi Settings { get; } = new();
        public TopBarUi TopBar { get; } = new();
    }

    public sealed class SettingsUi
    {
        public SettingsBlockHandle AddBlock(SettingsBlockSpec spec)
        {
            var h = new SettingsBlockHandle(spec);
            UiKit.Blocks.Add(h);
            spec.Build?.Invoke(h);
            return h;
        }
    }

    /// <summary>A block of rows in the Settings window; Dispose takes it out.</summary>
    public sealed class SettingsBlockHandle(SettingsBlockSpec spec) : IDisposable
    {
        internal SettingsBlockSpec Spec => spec;
        internal readonly List<SettingsRow> Rows = new();

        public void AddButtons(string label, params (string text, Action click)[] buttons) => Rows.Add(new SettingsRow { Label = label, Buttons = buttons });

        public SettingsRow AddToggle(string label, bool value, Action<bool> changed)
        {
            var row = new SettingsRow { Label = label, Value = value, Toggle = changed };
            Rows.Add(row);
            return row;
        }

        public void AddInfo(string text) => Rows.Add(new SettingsRow { Label = text });

        public void Dispose() => UiKit.Blocks.Remove(this);
    }

    public sealed class SettingsRow
    {
        internal string Label = "";
        internal (string text, Action click)[] Buttons = [];
        internal Action<bool>? Toggle;
        internal bool Value;

        /// <summary>Shows a value set elsewhere, without calling the row's callback.</summary>
        public void SetValue(bool value) => Value = value;

        internal string Describe() =>
            Toggle != null ? (Value ? "[x] " : "[ ] ") + Label
            : Buttons.Length > 0 ? Label + ": " + string.Join(" ", Buttons.Select(b => $"[{b.text}]"))
            : Label;
    }

    public sealed class TopBarUi
    {
        public TopBarButton AddButton(string text, Action click)
        {
            var b = new TopBarButton { Text = text, Click = click };
            UiKit.Bar.Add(b);
            return b;
        }
    }

    /// <summary>A button in the game's top bar; hidden until shown.</summary>
    public sealed class TopBarButton
    {
        public string Text = "";
        public bool Visible, Selected;
        internal Action Click = () => { };
    }
}

namespace MelsaNex.UiKit.Custom
{
    public sealed class CustomUi
    {
        /// <summary>Builds and opens a window.</summary>
        public UiWindow Window(Action<UiWindow> build)
        {
            var w = new UiWindow();
            build(w);
            UiKit.Open.Add(w);
            return w;
        }
    }

    public abstract class UiElement
    {
        public RectTransform Root { get; } = new();
        internal virtual string? Line => null;
    }

    /// <summary>Layout hints; with no drawing they change nothing here.</summary>
    public static class UiElementLayout
    {
        public static T FillWidth<T>(this T e) where T : UiElement => e;
        public static T FillHeight<T>(this T e) where T : UiElement => e;
        public static T FixedW<T>(this T e, float width) where T : UiElement => e;
        public static T WeightW<T>(this T e, float weight) where T : UiElement => e;
        public static T Height<T>(this T e, float height) where T : UiElement => e;
    }

    public class UiContainer : UiElement
    {
        private readonly bool _isRow;
        internal readonly List<UiElement> Children = new();

        internal UiContainer(bool isRow) => _isRow = isRow;

        private T Add<T>(T e) where T : UiElement { Children.Add(e); return e; }
        private T Add<T>(T c, Action<UiContainer> build) where T : UiContainer { Children.Add(c); build(c); return c; }

        public UiContainer Row(Action<UiContainer> build) => Add(new UiContainer(true), build);
        public UiContainer Column(Action<UiContainer> build) => Add(new UiContainer(false), build);
        public UiScroll Scroll(Action<UiContainer> build) => Add(new UiScroll(), build);
        public UiText Text(string value) => Add(new UiText(value));
        public UiText Paragraph(string value) => Add(new UiText(value));
        public UiButton Button(string text, Action click) => Add(new UiButton(text, click));
        public UiToggle Toggle(string label, bool value, Action<bool> changed) => Add(new UiToggle(label, value, changed));
        public UiImage Image(Texture2D? texture) => Add(new UiImage { Texture = texture });
        public UiContainer Spacing(float gap) => this;

        /// <summary>The visible elements below this one, depth first.</summary>
        internal IEnumerable<UiElement> Visible()
        {
            foreach (var c in Children.Where(c => c.Root.gameObject.activeSelf))
            {
                yield return c;
                if (c is UiContainer inner) foreach (var e in inner.Visible()) yield return e;
            }
        }

        /// <summary>A line per visible element, indented by depth; a row of plain elements shares one line.</summary>
        internal IEnumerable<string> Lines(int depth)
        {
            var shown = Children.Where(c => c.Root.gameObject.activeSelf).ToList();
            string pad = new(' ', 2 * depth);
            if (_isRow && shown.All(c => c is not UiContainer))
            {
                string line = string.Join("  ", shown.Select(c => c.Line).Where(s => !string.IsNullOrEmpty(s)));
                if (line.Length > 0) yield return pad + line;
                yield break;
            }
            foreach (var c in shown)
            {
                if (c is UiContainer inner) { foreach (var l in inner.Lines(depth + 1)) yield return l; }
                else if (!string.IsNullOrEmpty(c.Line))
                    foreach (var l in c.Line.Split('\n')) yield return pad + l;
            }
        }
    }

    public sealed class UiScroll : UiContainer
    {
        internal UiScroll() : base(false) { }
        /// <summary>Nothing scrolls here: the whole content is always shown.</summary>
        public void ToTop() { }
    }

    public sealed class UiText(string value) : UiElement
    {
        public string Value { get; set; } = value;
        public UiText Size(int size) => this;
        public UiText Color(UnityEngine.Color color) => this;
        public UiText Align(TMPro.TextAlignmentOptions align) => this;
        internal override string? Line => Value;
    }

    public sealed class UiButton(string text, Action click) : UiElement
    {
        internal string Label = text;
        internal bool IsSelected;
        internal Action OnClick => click;
        public UiButton Text(string text) { Label = text; return this; }
        public UiButton Selected(bool on) { IsSelected = on; return this; }
        internal override string Line => $"[{Label}]" + (IsSelected ? "*" : "");
    }

    public sealed class UiToggle(string label, bool value, Action<bool> changed) : UiElement
    {
        internal string Label => label;
        public bool Value { get; private set; } = value;

        /// <summary>Sets the value; the toggle's callback runs when it changes.</summary>
        public UiToggle Set(bool on)
        {
            if (on == Value) return this;
            Value = on;
            changed(on);
            return this;
        }

        internal override string Line => (Value ? "[x] " : "[ ] ") + label;
    }

    /// <summary>Shows a texture stretched to its size; 600 x 600 pixels until its window is resized.</summary>
    public sealed class UiImage : UiElement
    {
        public Texture2D? Texture { get; set; }
        public Vector2 Size { get; internal set; } = new(600f, 600f);
        internal Action<UiPointerEvent>? Pointer;
        internal Action<float>? Scrolled;
        internal Action<Vector2>? Resized;

        public UiImage KeepAspect(bool keep) => this;
        public UiImage OnPointer(Action<UiPointerEvent> handler) { Pointer += handler; return this; }
        public UiImage OnScroll(Action<float> handler) { Scrolled += handler; return this; }
        public UiImage OnResize(Action<Vector2> handler) { Resized += handler; return this; }
        internal override string Line => $"<image {Size.x:0} x {Size.y:0}>";
    }

    public sealed class UiWindow : UiElement
    {
        internal string TitleText = "";
        private Vector2 _size;
        private Action? _closed;

        public UiContainer TitleBar { get; } = new(true);
        public UiContainer Body { get; } = new(false);

        public UiWindow Title(string title) { TitleText = title; return this; }

        /// <summary>Sets the window's size; a later change scales its images by as much and tells them.</summary>
        public UiWindow Size(int width, int height)
        {
            var old = _size;
            _size = new Vector2(width, height);
            if (old.x <= 0 || (old.x == width && old.y == height)) return this;
            foreach (var image in Body.Visible().OfType<UiImage>())
            {
                image.Size = new Vector2(MathF.Round(image.Size.x * width / old.x), MathF.Round(image.Size.y * height / old.y));
                image.Resized?.Invoke(image.Size);
            }
            return this;
        }

        /// <summary>Places the window's top-left corner, y down (the root's anchored position has y up).</summary>
        public UiWindow Position(float x, float y) { Root.anchoredPosition = new Vector2(x, -y); return this; }
        // How the window can be moved and sized on screen; nothing is shown here.
        public UiWindow Draggable(bool on) => this;
        public UiWindow Closable(bool on) => this;
        public UiWindow Fullscreenable(bool on) => this;
        public UiWindow FullscreenButton(bool on = true) => this;
        public UiWindow OnClose(Action closed) { _closed += closed; return this; }

        public void Close()
        {
            if (!UiKit.Open.Remove(this)) return;
            _closed?.Invoke();
        }

        public void BringToFront()
        {
            if (UiKit.Open.Remove(this)) UiKit.Open.Add(this);
        }
    }

    public enum UiPointerKind { Down, Drag, Up, Move, Enter, Exit, Scroll }

    public sealed class UiPointerEvent
    {
        public UiPointerKind Kind { get; init; }
        /// <summary>0 left, 1 right, 2 middle.</summary>
        public int Button { get; init; }
        /// <summary>In the image's pixels from its top-left corner, y down.</summary>
        public Vector2 Position { get; init; }
        public Vector2 Delta { get; init; }
    }
}
