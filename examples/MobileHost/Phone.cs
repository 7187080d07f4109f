using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Handlers;
using Telreria;
using Telreria.TechClient.Mobile;
using ZXing.Net.Maui.Controls;

namespace MobileHost;

/// <summary>
/// The phone around the app: its main thread, window, clipboard, secure storage, camera and data
/// folder, and a finger that reads the screen and taps, types, goes back and scans.
/// </summary>
public sealed class Phone
{
    public UiThread Ui { get; } = new();
    public Window Window { get; private set; } = null!;
    public string? Clipboard => clipboard.Text;

    private readonly MemoryClipboard clipboard = new();
    private readonly List<(string Label, Action Act)> targets = new();

    /// <summary>
    /// Starts the app with its data, keys and secure storage in dataFolder.
    /// </summary>
    public Phone(string dataFolder)
    {
        Directory.CreateDirectory(dataFolder);
        Consts.TelreriaSoftwarePath = Path.GetFullPath(dataFolder);
        DispatcherProvider.SetCurrent(Ui);
        DependencyService.RegisterSingleton<IFontNamedSizeService>(new FontSizes());
        App.Clipboard = clipboard;
        App.SecureStorage = new FileSecureStorage(Path.Combine(dataFolder, "securestorage.json"));
        App.CanUseCamera = () => Task.FromResult(true);

        Ui.Invoke(() =>
        {
            var mauiApp = MauiProgram.CreateMauiApp();
            var app = mauiApp.Services.GetRequiredService<IApplication>();
            Window = (Window)app.CreateWindow(null);
            var handler = new WindowHandler();
            handler.SetMauiContext(new MauiContext(new PhoneServices(mauiApp.Services, this)));
            Window.Handler = handler;
            Window.Page!.Handler = new PageHandler();
            ((IWindow)Window).Created();
            ((IWindow)Window).Activated();
        });
        Settle();
    }

    private Page? shown;
    private (AlertArguments Alert, TaskCompletionSource<bool> Answer)? alert;

    private Task<bool> ShowAlert(Page page, AlertArguments arguments)
    {
        alert = (arguments, new TaskCompletionSource<bool>());
        return alert.Value.Answer.Task;
    }

    private void Answer(bool accept)
    {
        var answer = alert!.Value.Answer;
        alert = null;
        answer.SetResult(accept);
    }

    /// <summary>
    /// Lets the app run until it is quiet, showing the page the shell is on as a phone's screen
    /// would: made when first shown, told when it appears and disappears.
    /// </summary>
    public void Settle()
    {
        do
        {
            Ui.Settle();
        }
        while (Ui.Invoke(() =>
        {
            var shell = Shell.Current;
            ((IShellContentController)shell.CurrentItem.CurrentItem.CurrentItem).GetOrCreateContent();
            var page = shell.CurrentPage;
            if (page == shown) return false;
            (shown as IPageController)?.SendDisappearing();
            shown = page;
            ((IPageController)page).SendAppearing();
            return true;
        }));
    }

    public Page Page => Ui.Invoke(() => Shell.Current.CurrentPage);

    /// <summary>
    /// The current page as text: title, tabs, toolbar, then what is visible, with a number before
    /// everything that can be tapped or typed into.
    /// </summary>
    public string Screen()
    {
        return Ui.Invoke(() =>
        {
            targets.Clear();
            var sb = new StringBuilder();
            var shell = Shell.Current;
            var page = shell.CurrentPage;
            sb.AppendLine($"== {page.Title} ==");
            var tabs = new StringBuilder("tabs:");
            foreach (var section in ((IShellItemController)shell.CurrentItem).GetItems())
            {
                var name = section == shell.CurrentItem.CurrentItem ? $"[{section.Title}]" : section.Title;
                tabs.Append($" {Target(name, () => ((IShellItemController)shell.CurrentItem).ProposeSection(section))}");
            }
            sb.AppendLine(tabs.ToString());
            foreach (var item in page.ToolbarItems)
            {
                sb.AppendLine($"toolbar: {Target($"[{item.Text}]", () => ((IMenuItemController)item).Activate())}");
            }
            if (alert is var (a, _))
            {
                // An alert covers the page until it is answered.
                sb.AppendLine($"alert: {a.Title}: {a.Message}");
                sb.AppendLine(Target($"[{a.Accept}]", () => Answer(true)) + (a.Cancel != null ? " " + Target($"[{a.Cancel}]", () => Answer(false)) : ""));
            }
            else
            {
                Walk(page, sb, "");
            }
            sb.AppendLine($"clipboard: {clipboard.Text}");
            return sb.ToString();
        });
    }

    private string Target(string label, Action act)
    {
        targets.Add((label, act));
        return $"({targets.Count}) {label}";
    }

    private void Walk(Element element, StringBuilder sb, string indent, bool inRow = false)
    {
        if (element is VisualElement { IsVisible: false })
        {
            return;
        }
        switch (element)
        {
            case Label label when !string.IsNullOrEmpty(label.Text):
                sb.AppendLine(indent + label.Text);
                return;
            case Button button:
                sb.AppendLine(indent + Target($"[{button.Text}]", button.SendClicked));
                return;
            case ImageButton imageButton:
                var file = (imageButton.Source as FileImageSource)?.File ?? "image";
                sb.AppendLine(indent + Target($"[{Path.GetFileNameWithoutExtension(file)}]", imageButton.SendClicked));
                return;
            case InputView input:
                sb.AppendLine(indent + Target($"<{input.Placeholder}: {input.Text}>", () => { }));
                return;
            case CameraBarcodeReaderView camera:
                sb.AppendLine(indent + "(camera: point it at a QR code)");
                return;
            case CollectionView list:
                foreach (var item in list.ItemsSource ?? Array.Empty<object>())
                {
                    var row = (View)list.ItemTemplate.CreateContent();
                    row.BindingContext = item;
                    row.Parent = list;
                    var texts = new StringBuilder();
                    Walk(row, texts, "", true);
                    var line = string.Join(" | ", texts.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries).Select(t => t.Trim()));
                    var tap = TapOf(row);
                    sb.AppendLine(indent + "- " + (tap != null ? Target(line, tap) : list.SelectionMode != SelectionMode.None ? Target(line, () => list.SelectedItem = item) : line));
                }
                return;
        }
        if (!inRow && element is View view && TapOf(view) is Action tapView)
        {
            sb.AppendLine(indent + Target(">", tapView));
        }
        foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>())
        {
            Walk(child, sb, indent, inRow);
        }
    }

    private static Action? TapOf(View view)
    {
        var tap = view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();
        return tap == null ? null : () => tap.Command?.Execute(tap.CommandParameter);
    }

    /// <summary>
    /// Taps the numbered target of the last Screen, or the first whose label is the text.
    /// </summary>
    public void Tap(string numberOrText)
    {
        Screen();
        var target = int.TryParse(numberOrText, out var n) && n >= 1 && n <= targets.Count
            ? targets[n - 1]
            : targets.FirstOrDefault(t => t.Label.Trim('[', ']').Equals(numberOrText, StringComparison.OrdinalIgnoreCase));
        if (target.Act == null)
        {
            throw new ArgumentException($"Nothing to tap called '{numberOrText}'.");
        }
        Ui.Invoke(target.Act);
        Settle();
    }

    /// <summary>
    /// Taps row n (from 1) of the page's list.
    /// </summary>
    public void Select(int n)
    {
        var rows = Screen().Split(Environment.NewLine).Where(l => l.TrimStart().StartsWith("- (")).ToList();
        var number = rows[n - 1].TrimStart()[3..].Split(')')[0];
        Tap(number);
    }

    /// <summary>
    /// Types into the page's text field and presses its search key.
    /// </summary>
    public void Type(string text)
    {
        Ui.Invoke(() =>
        {
            var input = Find<InputView>(Shell.Current.CurrentPage) ?? throw new InvalidOperationException("No text field on this page.");
            input.Text = text;
            (input as SearchBar)?.OnSearchButtonPressed();
        });
        Settle();
    }

    /// <summary>
    /// Holds the QR text before the page's camera.
    /// </summary>
    public void Scan(string text)
    {
        Ui.Invoke(() =>
        {
            var camera = Find<CameraBarcodeReaderView>(Shell.Current.CurrentPage) ?? throw new InvalidOperationException("No camera on this page.");
            camera.Detect(text);
        });
        Settle();
    }

    public void Back()
    {
        Ui.Invoke(() => ((IWindow)Window).BackButtonClicked());
        Settle();
    }

    /// <summary>
    /// The user leaves the app (false) or comes back to it (true).
    /// </summary>
    public void Activate(bool active)
    {
        Ui.Invoke(() =>
        {
            if (active) ((IWindow)Window).Activated(); else ((IWindow)Window).Deactivated();
        });
        Settle();
    }

    /// <summary>
    /// Waits until the condition, checked on the main thread, holds.
    /// </summary>
    public bool WaitFor(Func<bool> condition, int ms = 10000)
    {
        var end = DateTime.Now.AddMilliseconds(ms);
        while (!Ui.Invoke(condition))
        {
            if (DateTime.Now > end) return false;
            Thread.Sleep(50);
        }
        return true;
    }

    private static T? Find<T>(Element element) where T : Element
    {
        if (element is T found) return found;
        return ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>().Select(Find<T>).FirstOrDefault(e => e != null);
    }

    /// <summary>
    /// The window's tie to the phone: it gives the app its services and has no platform view.
    /// </summary>
    private sealed class WindowHandler() : ElementHandler<IWindow, object>(new PropertyMapper<IWindow, WindowHandler>())
    {
        protected override object CreatePlatformElement() => new();
    }

    private sealed class PageHandler() : ViewHandler<IView, object>(new PropertyMapper<IView, PageHandler>())
    {
        protected override object CreatePlatformView() => new();
    }

    private sealed class PhoneServices(IServiceProvider services, Phone phone) : IKeyedServiceProvider
    {
        public object? GetService(Type serviceType) => services.GetService(serviceType);

        /// <summary>
        /// The app's alerts are shown on the phone's screen, where a tap answers them.
        /// </summary>
        public object? GetKeyedService(Type serviceType, object? serviceKey) =>
            serviceKey as string == "Microsoft.Maui.Controls.DisplayAlert"
                ? new Func<Page, AlertArguments, Task<bool>>(phone.ShowAlert)
                : ((IKeyedServiceProvider)services).GetKeyedService(serviceType, serviceKey);

        public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
            GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No {serviceType} for {serviceKey}.");
    }

    private sealed class MemoryClipboard : IClipboard
    {
        public string? Text { get; private set; }
        public bool HasText => !string.IsNullOrEmpty(Text);
        public event EventHandler<EventArgs>? ClipboardContentChanged;

        public Task SetTextAsync(string? text)
        {
            Text = text;
            ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        }

        public Task<string?> GetTextAsync() => Task.FromResult(Text);
    }

    /// <summary>
    /// The phone's secure storage, kept as a file in the phone's data folder.
    /// </summary>
    private sealed class FileSecureStorage(string path) : ISecureStorage
    {
        private Dictionary<string, string> Read() =>
            File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))! : new();

        public Task<string?> GetAsync(string key) => Task.FromResult(Read().TryGetValue(key, out var v) ? v : null);

        public Task SetAsync(string key, string value)
        {
            var all = Read();
            all[key] = value;
            File.WriteAllText(path, JsonSerializer.Serialize(all));
            return Task.CompletedTask;
        }

        public bool Remove(string key)
        {
            var all = Read();
            var removed = all.Remove(key);
            File.WriteAllText(path, JsonSerializer.Serialize(all));
            return removed;
        }

        public void RemoveAll() => File.Delete(path);
    }

    /// <summary>
    /// The named font sizes a phone's platform supplies.
    /// </summary>
    private sealed class FontSizes : IFontNamedSizeService
    {
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            NamedSize.Micro or NamedSize.Caption => 10,
            NamedSize.Small => 12,
            NamedSize.Large => 20,
            NamedSize.Title => 24,
            _ => 16
        };
    }
}
