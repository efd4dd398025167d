// Stand-in for the phone itself: boots a MAUI app on the UI thread with Essentials, a window and
// handlers in place, runs its lifecycle, shows its screen as text and takes a person's touches.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace DeviceStandIn;

public sealed class Phone
{
    static bool dispatcherSet;

    public string Folder { get; }
    public DevicePreferences Preferences { get; }
    public DeviceGeolocation Gps { get; } = new();
    public DeviceGeocoding Geocoding { get; } = new();
    public Application App { get; private set; }
    public Window Window { get; private set; }
    IMauiContext context;

    public static Phone Current { get; private set; }

    /// <summary>Prepares the device: UI thread, dispatcher and Essentials kept in the given folder.</summary>
    public Phone(string folder)
    {
        Folder = Directory.CreateDirectory(folder).FullName;
        if (!dispatcherSet) { DispatcherProvider.SetCurrent(new UiDispatcherProvider()); dispatcherSet = true; }
        UiThread.Current.Dispatcher.StopAllTimers();
        Dialogs.Reset();
        Preferences = new DevicePreferences(Folder);
        SetPlatform(typeof(Microsoft.Maui.Storage.Preferences), Preferences);
        SetPlatform(typeof(FileSystem), new DeviceFileSystem(Folder));
        SetPlatform(typeof(Geolocation), Gps);
        SetPlatform(typeof(Microsoft.Maui.Devices.Sensors.Geocoding), Geocoding);
        SetPlatform(typeof(Connectivity), new DeviceConnectivity());
        SetPlatform(typeof(DeviceInfo), new DeviceFacts());
        SetPlatform(typeof(Launcher), new DeviceLauncher());
        DependencyService.RegisterSingleton<IFontNamedSizeService>(new FontSizes());
        Current = this;
    }

    /// <summary>Essentials' own setters are internal; the platform layer calls them, and so does this.</summary>
    static void SetPlatform(Type facade, object implementation)
    {
        var setter = facade.GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
            .First(m => m.Name.StartsWith("Set") && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType.IsInstanceOfType(implementation) && m.GetParameters()[0].ParameterType.IsInterface);
        setter.Invoke(null, new[] { implementation });
    }

    /// <summary>Builds the app with its own start (MauiProgram.CreateMauiApp), opens its window and starts it.</summary>
    public Phone Start(Func<MauiApp> createMauiApp)
    {
        UiThread.Current.Invoke(() =>
        {
            var mauiApp = createMauiApp();
            context = new MauiContext(new DeviceServices(mauiApp.Services));
            App = (Application)mauiApp.Services.GetRequiredService<IApplication>();
            Window = (Window)((IApplication)App).CreateWindow(new ActivationState(context));
            Window.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(Window.Page)) Attach(Window.Page); };
            Window.ModalPushing += (s, e) => Attach(e.Modal);
            App.PageAppearing += (s, page) => Attach(page);
            Window.Handler = new DeviceHandler(context);
            Attach(Window.Page);
            ((IWindow)Window).Created();
            ((IWindow)Window).Activated();
        });
        Settle();
        return this;
    }

    void Attach(Page page)
    {
        if (page == null) return;
        if (page.Handler == null) page.Handler = new DeviceHandler(context);
        if (page is NavigationPage nav)
        {
            foreach (var child in nav.Navigation.NavigationStack.Where(p => p != null && p.Handler == null)) Attach(child);
            nav.Pushed -= OnPushed;
            nav.Pushed += OnPushed;
        }
        foreach (var web in page.GetVisualTreeDescendants().OfType<WebView>().Where(w => w.Handler == null)) web.Handler = new DeviceHandler(context);
    }

    void OnPushed(object sender, NavigationEventArgs e) => Attach(e.Page);

    /// <summary>The app goes to the background (the person presses home).</summary>
    public void Sleep()
    {
        UiThread.Current.Invoke(() => { ((IWindow)Window).Deactivated(); ((IWindow)Window).Stopped(); });
        Settle();
    }

    /// <summary>The app comes back to the foreground.</summary>
    public void Resume()
    {
        UiThread.Current.Invoke(() => { ((IWindow)Window).Resumed(); ((IWindow)Window).Activated(); });
        Settle();
    }

    /// <summary>Moves the GPS to a new position.</summary>
    public void MoveTo(double latitude, double longitude)
    {
        UiThread.Current.Invoke(() => Gps.Position = new Location(latitude, longitude));
        Settle();
    }

    /// <summary>Lets posted work, timers and replies run for a short while.</summary>
    public void Settle(int milliseconds = 300)
    {
        UiThread.Current.Drain();
        Thread.Sleep(milliseconds);
        UiThread.Current.Drain();
    }

    /// <summary>Waits until the condition holds (checked on the UI thread), or fails after the timeout.</summary>
    public void WaitFor(Func<bool> condition, int seconds = 15, string what = "condition")
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!UiThread.Current.Invoke(condition))
        {
            if (DateTime.Now > end) throw new TimeoutException($"Timed out waiting for {what}. Screen: {string.Join(" / ", Screen.Lines.TakeLast(5))}");
            Thread.Sleep(50);
        }
    }

    /// <summary>The page on top: the newest modal page, else the window's page (a navigation page's current page).</summary>
    public Page Top => UiThread.Current.Invoke(() =>
    {
        var modal = Window.Navigation.ModalStack;
        Page page = modal.Count > 0 ? modal[^1] : Window.Page;
        while (page is NavigationPage nav && nav.CurrentPage != null) page = nav.CurrentPage;
        return page;
    });

    /// <summary>The visible texts of the page on top, one line each; also written out when echoing.</summary>
    public IReadOnlyList<string> Show()
    {
        var lines = UiThread.Current.Invoke(() =>
        {
            var top = Top;
            var list = new List<string> { $"== {top.GetType().Name} {top.Title}".TrimEnd() };
            var names = top.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .Where(f => typeof(Element).IsAssignableFrom(f.FieldType)).Select(f => (f.Name, Value: f.GetValue(top))).Where(f => f.Value != null)
                .GroupBy(f => f.Value).ToDictionary(g => g.Key, g => g.First().Name);
            foreach (var element in Visible(top))
            {
                var line = element is IMapSurface map ? $"map {names.GetValueOrDefault(element)}: {string.Join("; ", map.PinLabels)}" : Describe(element);
                if (line != null) list.Add("  " + line);
            }
            return list;
        });
        if (Screen.Echo) foreach (var l in lines) Console.WriteLine(l);
        return lines;
    }

    static string Describe(Element e) => e switch
    {
        Button b => $"button: {b.Text}",
        Entry en => $"entry: {en.Text} ({en.Placeholder})",
        Switch sw => $"switch: {(sw.IsToggled ? "on" : "off")}",
        Slider sl => $"slider: {sl.Value:0.0}",
        Picker p => $"picker: {p.SelectedItem} ({p.Title})",
        RadioButton r => $"radio: {r.Content}{(r.IsChecked ? " (chosen)" : "")}",
        Label l when !string.IsNullOrEmpty(l.Text) => $"label: {l.Text}",
        ProgressBar pb => $"progress: {pb.Progress:0.00}",
        WebView w => $"web: {(w.Source as UrlWebViewSource)?.Url}",
        SwipeView s => $"swipe: {string.Join("/", s.RightItems.OfType<SwipeItem>().Select(i => i.Text))}",
        _ => null
    };

    /// <summary>Visible elements of the tree, rows of item lists realized from their templates as a list view does.</summary>
    IEnumerable<Element> Visible(Element root)
    {
        if (root is VisualElement ve && !ve.IsVisible) yield break;
        yield return root;
        if (root is IMapSurface) yield break;
        IEnumerable<Element> children = root is ItemsView or ListView ? Rows(root) : ((IVisualTreeElement)root).GetVisualChildren().OfType<Element>();
        foreach (var child in children.ToList())
            foreach (var e in Visible(child)) yield return e;
    }

    readonly System.Runtime.CompilerServices.ConditionalWeakTable<Element, Dictionary<object, View>> rows = new();

    IEnumerable<Element> Rows(Element list)
    {
        var (source, template) = list switch
        {
            ItemsView iv => (iv.ItemsSource, iv.ItemTemplate),
            ListView lv => (lv.ItemsSource, lv.ItemTemplate),
            _ => (null, null)
        };
        if (source == null || template == null) yield break;
        var made = rows.GetOrCreateValue(list);
        foreach (var item in source.Cast<object>().ToList())
        {
            if (!made.TryGetValue(item, out var view))
            {
                var t = template is DataTemplateSelector selector ? selector.SelectTemplate(item, list) : template;
                var content = t.CreateContent();
                view = content as View ?? (content as ViewCell)?.View;
                view.BindingContext = item;
                view.Parent = list;
                made[item] = view;
            }
            yield return view;
        }
    }

    List<Element> Everything() => UiThread.Current.Invoke(() => Visible(Top).ToList());

    Element Find(string target)
    {
        var top = Top;
        var named = UiThread.Current.Invoke(() => top.FindByName(target) as Element ?? ((top as ContentPage)?.Content as Element)?.FindByName(target) as Element);
        if (named != null) return named;
        var all = Everything();
        return all.FirstOrDefault(e => Text(e) == target)
            ?? all.FirstOrDefault(e => Text(e)?.Contains(target, StringComparison.OrdinalIgnoreCase) == true)
            ?? throw new InvalidOperationException($"Nothing named or showing \"{target}\" on {top.GetType().Name}");
    }

    static string Text(Element e) => e switch
    {
        Button b => b.Text,
        Label l => l.Text,
        RadioButton r => r.Content?.ToString(),
        Entry en => en.Placeholder,
        _ => null
    };

    /// <summary>Taps a control found by its name or by the text it shows.</summary>
    public void Tap(string target)
    {
        var element = Find(target);
        UiThread.Current.Invoke(() =>
        {
            switch (element)
            {
                case Button b: ((IButtonController)b).SendClicked(); break;
                case Switch s: s.IsToggled = !s.IsToggled; break;
                case RadioButton r: r.IsChecked = true; break;
                case View v when v.GestureRecognizers.OfType<TapGestureRecognizer>().Any():
                    foreach (var g in v.GestureRecognizers.OfType<TapGestureRecognizer>().ToList()) SendTapped(g, v);
                    break;
                case View v when v.Parent is View parent && parent.GestureRecognizers.OfType<TapGestureRecognizer>().Any():
                    foreach (var g in parent.GestureRecognizers.OfType<TapGestureRecognizer>().ToList()) SendTapped(g, parent);
                    break;
                default: throw new InvalidOperationException($"{target} can't be tapped");
            }
        });
        Settle();
    }

    /// <summary>The platform's touch layer reports a tap through the recognizer's own internal entry.</summary>
    static void SendTapped(TapGestureRecognizer recognizer, View view)
    {
        var send = typeof(TapGestureRecognizer).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).First(m => m.Name == "SendTapped");
        send.Invoke(recognizer, send.GetParameters().Length == 1 ? new object[] { view } : new object[] { view, null });
    }

    /// <summary>Swipes the list row that shows the row text and taps its swipe item.</summary>
    public void Swipe(string rowText, string itemText)
    {
        var all = Everything();
        var row = UiThread.Current.Invoke(() => all.OfType<SwipeView>().FirstOrDefault(s => Visible(s).Any(e => Text(e)?.Contains(rowText, StringComparison.OrdinalIgnoreCase) == true)))
            ?? throw new InvalidOperationException($"No row showing \"{rowText}\"");
        UiThread.Current.Invoke(() =>
        {
            var item = row.RightItems.OfType<SwipeItem>().First(i => i.Text == itemText);
            ((IMenuItemController)item).Activate();
        });
        Settle();
    }

    /// <summary>Sets a switch, slider, entry, picker (index or text) found by its name or text; a label's
    /// text stands for the entry that follows it.</summary>
    public void Set(string target, string value)
    {
        var element = Find(target);
        if (element is Label label)
        {
            // The control that follows the label in its layout, else the one beside it.
            var siblings = UiThread.Current.Invoke(() => Visible(label.Parent).ToList());
            bool Settable(Element e) => e is Entry or Switch or Slider or Picker;
            element = siblings.Skip(siblings.IndexOf(label)).FirstOrDefault(Settable) ?? siblings.FirstOrDefault(Settable)
                ?? throw new InvalidOperationException($"No control beside \"{target}\"");
        }
        UiThread.Current.Invoke(() =>
        {
            switch (element)
            {
                case Switch s: s.IsToggled = value is "on" or "true" or "1"; break;
                case Slider sl: sl.Value = double.Parse(value, System.Globalization.CultureInfo.InvariantCulture); break;
                case Entry en: en.Text = value; break;
                case Picker p: p.SelectedIndex = int.TryParse(value, out var i) ? i : p.Items.IndexOf(value); break;
                default: throw new InvalidOperationException($"{target} takes no value");
            }
        });
        Settle();
    }

    /// <summary>Sets the switch of the list row that shows the row text (first switch in the row, or the n-th).</summary>
    public void SetRowSwitch(string rowText, bool on, int index = 0) =>
        OnRow(rowText, row => Visible(row).OfType<Switch>().ElementAt(index).IsToggled = on);

    /// <summary>The list reuses the row's view, as a scrolled list does: its binding context is cleared and set again.</summary>
    public void Reuse(string rowText) => OnRow(rowText, row =>
    {
        var item = row.BindingContext;
        row.BindingContext = null;
        row.BindingContext = item;
    });

    /// <summary>Acts on the list row that shows the row text, on the UI thread, then lets the app settle.</summary>
    void OnRow(string rowText, Action<View> act)
    {
        var all = Everything();
        UiThread.Current.Invoke(() => act(Row(all, rowText)));
        Settle();
    }

    /// <summary>The list row showing exactly the text, else the first one containing it.</summary>
    View Row(List<Element> all, string rowText)
    {
        var rowsShown = all.OfType<View>().Where(v => v.Parent is ItemsView).ToList();
        return rowsShown.FirstOrDefault(r => Visible(r).Any(e => Text(e) == rowText))
            ?? rowsShown.FirstOrDefault(r => Visible(r).Any(e => Text(e)?.Contains(rowText, StringComparison.OrdinalIgnoreCase) == true))
            ?? throw new InvalidOperationException($"No row showing \"{rowText}\"");
    }

    /// <summary>Picks an entry of the picker in the list row that shows the row text.</summary>
    public void SetRowPicker(string rowText, int index) =>
        OnRow(rowText, row => Visible(row).OfType<Picker>().First().SelectedIndex = index);

    IMapSurface Map(string name) => (IMapSurface)(Find(name));

    public void LongPress(string map, double latitude, double longitude)
    {
        var m = Map(map);
        UiThread.Current.Invoke(() => m.LongPress(latitude, longitude));
        Settle();
    }

    public void TapPin(string map, string label)
    {
        var m = Map(map);
        if (!UiThread.Current.Invoke(() => m.TapPin(label))) throw new InvalidOperationException($"No pin \"{label}\" on {map}");
        Settle();
    }

    public void Drag(string map, double latitude, double longitude, double zoom)
    {
        var m = Map(map);
        UiThread.Current.Invoke(() => m.Drag(latitude, longitude, zoom));
        Settle();
    }

    public void Answer(string text)
    {
        Dialogs.Answer(text);
        Settle();
    }

    /// <summary>The phone's named font sizes ("Small", "Large", ...).</summary>
    sealed class FontSizes : IFontNamedSizeService
    {
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            NamedSize.Micro => 10, NamedSize.Small or NamedSize.Caption => 12, NamedSize.Medium => 16,
            NamedSize.Large or NamedSize.Header => 20, NamedSize.Title => 24, NamedSize.Subtitle => 18, _ => 14
        };
    }

    /// <summary>The app's services, with the dialog windows a platform would give.</summary>
    sealed class DeviceServices : IServiceProvider, IKeyedServiceProvider
    {
        readonly IServiceProvider inner;
        public DeviceServices(IServiceProvider inner) { this.inner = inner; }

        public object GetService(Type serviceType) => serviceType == typeof(IServiceProvider) ? this : inner.GetService(serviceType);

        public object GetKeyedService(Type serviceType, object serviceKey) => serviceKey switch
        {
            "Microsoft.Maui.Controls.DisplayAlert" => new Func<Page, AlertArguments, Task<bool>>(Dialogs.Alert),
            "Microsoft.Maui.Controls.DisplayActionSheet" => new Func<Page, ActionSheetArguments, Task<string>>(Dialogs.ActionSheet),
            "Microsoft.Maui.Controls.DisplayPrompt" => new Func<Page, PromptArguments, Task<string>>(Dialogs.Prompt),
            _ => (inner as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey)
        };

        public object GetRequiredKeyedService(Type serviceType, object serviceKey)
            => GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service {serviceType} for {serviceKey}");
    }
}
