// Stand-in for Syncfusion.Maui.TabView: a working tab control, a row of header buttons over the
// content of the selected tab.
using System.Collections.ObjectModel;
using Microsoft.Maui.Controls;

[assembly: XmlnsDefinition("http://schemas.syncfusion.com/maui", "Syncfusion.Maui.TabView")]

namespace Syncfusion.Maui.TabView
{

public class TabSelectionChangedEventArgs : EventArgs
{
    public double NewIndex { get; set; }
    public double OldIndex { get; set; }
}

[ContentProperty(nameof(Content))]
public class SfTabItem : ContentView
{
    public static readonly BindableProperty HeaderProperty = BindableProperty.Create(nameof(Header), typeof(string), typeof(SfTabItem), null);

    public string Header { get => (string)GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
}

[ContentProperty(nameof(Items))]
public class SfTabView : ContentView
{
    public static readonly BindableProperty SelectedIndexProperty = BindableProperty.Create(nameof(SelectedIndex), typeof(double), typeof(SfTabView), 0d,
        BindingMode.TwoWay, propertyChanged: (b, o, n) => ((SfTabView)b).OnSelected((double)o, (double)n));

    readonly HorizontalStackLayout headers = new();
    readonly Grid body = new();

    public SfTabView()
    {
        Items.CollectionChanged += (s, e) => Rebuild();
        Content = new Grid { RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) }, Children = { headers } };
        ((Grid)Content).Add(body, 0, 1);
    }

    public ObservableCollection<SfTabItem> Items { get; } = new();

    public double SelectedIndex { get => (double)GetValue(SelectedIndexProperty); set => SetValue(SelectedIndexProperty, value); }

    public event EventHandler<TabSelectionChangedEventArgs> SelectionChanged;

    void Rebuild()
    {
        headers.Clear();
        body.Clear();
        for (int i = 0; i < Items.Count; i++)
        {
            var index = i;
            var header = new Button();
            header.SetBinding(Button.TextProperty, new Binding(nameof(SfTabItem.Header), source: Items[i]));
            header.Clicked += (s, e) => SelectedIndex = index;
            headers.Add(header);
            Items[i].IsVisible = i == (int)SelectedIndex;
            body.Add(Items[i]);
        }
    }

    void OnSelected(double oldIndex, double newIndex)
    {
        for (int i = 0; i < Items.Count; i++) Items[i].IsVisible = i == (int)newIndex;
        SelectionChanged?.Invoke(this, new TabSelectionChangedEventArgs { OldIndex = oldIndex, NewIndex = newIndex });
    }
}
}

namespace Syncfusion.Maui.Core.Hosting
{
    public static class SyncfusionCoreExtensions
    {
        /// <summary>
        /// In this stub the extension returns the builder untouched and registers nothing, unlike
        /// the library's ConfigureSyncfusionCore, which sets up the handlers its controls need.
        /// </summary>
        public static Microsoft.Maui.Hosting.MauiAppBuilder ConfigureSyncfusionCore(this Microsoft.Maui.Hosting.MauiAppBuilder builder) => builder;
    }
}
