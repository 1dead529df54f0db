// Stand-in for Syncfusion.Maui.ListView (licensed, not served): a list that shows a header, one
// view per item from ItemTemplate and a footer, following changes of its items.
using System.Collections;
using System.Collections.Specialized;

namespace Syncfusion.Maui.ListView;

public enum AutoFitMode { None, Height, DynamicHeight }
public enum CachingStrategy { RecycleTemplate, CreateNewTemplate }
public enum SelectionMode { None, Single, Multiple }

public class SfListView : ContentView
{
    public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(SfListView),
        propertyChanged: (b, o, n) =>
        {
            var list = (SfListView)b;
            if (o is INotifyCollectionChanged old) old.CollectionChanged -= list.OnItemsChanged;
            if (n is INotifyCollectionChanged @new) @new.CollectionChanged += list.OnItemsChanged;
            list.Rebuild();
        });

    private readonly VerticalStackLayout _items = new();

    public SfListView() => Content = new ScrollView { Content = _items };

    public IEnumerable? ItemsSource { get => (IEnumerable?)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
    public DataTemplate? ItemTemplate { get; set { field = value; Rebuild(); } }
    public DataTemplate? HeaderTemplate { get; set { field = value; Rebuild(); } }
    public DataTemplate? FooterTemplate { get; set { field = value; Rebuild(); } }
    public AutoFitMode AutoFitMode { get; set; }
    public CachingStrategy CachingStrategy { get; set; }
    public bool CanMaintainScrollPosition { get; set; }
    public SelectionMode SelectionMode { get; set; }

    private void OnItemsChanged(object? sender, NotifyCollectionChangedEventArgs e) => Dispatcher.Dispatch(Rebuild);

    /// <summary>
    /// Every change recreates all item views, and CachingStrategy, AutoFitMode,
    /// CanMaintainScrollPosition and SelectionMode are only stored, unlike Syncfusion's list, which
    /// reuses item views and lets the user select items.
    /// </summary>
    private void Rebuild()
    {
        _items.Children.Clear();
        if (HeaderTemplate?.CreateContent() is View header) _items.Children.Add(header);
        foreach (var item in ItemsSource ?? Array.Empty<object>())
        {
            if (ItemTemplate?.CreateContent() is not View view) continue;
            view.BindingContext = item;
            _items.Children.Add(view);
        }
        if (FooterTemplate?.CreateContent() is View footer) _items.Children.Add(footer);
    }
}
