// Stand-in for Syncfusion.Maui.DataGrid (licensed, not served): a grid with one row of cells per
// item, each cell showing its column's ValueBinding in the column's Format and CellStyle.
using System.Collections;
using System.Collections.ObjectModel;

namespace Syncfusion.Maui.DataGrid;

public enum AutoGenerateColumnsMode { None, Reset, ResetAll }
public enum GridLinesVisibility { None, Horizontal, Vertical, Both }

public class DataGridCell : Label { }

public class DataGridTextColumn
{
    public TextAlignment CellTextAlignment { get; set; }
    public string MappingName { get; set; } = "";
    public double Width { get; set; }
    public Thickness CellPadding { get; set; }
    public Style? CellStyle { get; set; }
    public BindingBase? ValueBinding { get; set; }
    public string? Format { get; set; }
}

public class SfDataGrid : ContentView
{
    public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(SfDataGrid),
        propertyChanged: (b, _, _) => ((SfDataGrid)b).Rebuild());

    private readonly VerticalStackLayout _rows = new();

    public SfDataGrid()
    {
        Content = _rows;
        Columns.CollectionChanged += (_, _) => Rebuild();
    }

    public IEnumerable? ItemsSource { get => (IEnumerable?)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
    public ObservableCollection<DataGridTextColumn> Columns { get; } = new();
    public double HeaderRowHeight { get; set; }
    public AutoGenerateColumnsMode AutoGenerateColumnsMode { get; set; }
    public GridLinesVisibility GridLinesVisibility { get; set; }
    public double RowHeight { get; set; }

    /// <summary>
    /// Cells come only from ValueBinding, so MappingName, HeaderRowHeight, grid lines and column
    /// auto-generation are ignored, no header row is drawn, and changes inside ItemsSource are not
    /// followed, unlike Syncfusion's grid.
    /// </summary>
    private void Rebuild()
    {
        _rows.Children.Clear();
        foreach (var item in ItemsSource ?? Array.Empty<object>())
        {
            var row = new HorizontalStackLayout { BindingContext = item, HeightRequest = RowHeight };
            foreach (var column in Columns)
            {
                var cell = new DataGridCell { WidthRequest = column.Width, Padding = column.CellPadding, HorizontalTextAlignment = column.CellTextAlignment };
                if (column.CellStyle != null) cell.Style = column.CellStyle;
                if (column.ValueBinding is Binding binding)
                    cell.SetBinding(Label.TextProperty, new Binding(binding.Path, stringFormat: column.Format is null ? null : "{0:" + column.Format + "}"));
                row.Children.Add(cell);
            }
            _rows.Children.Add(row);
        }
    }
}
