using RensaZa.Utils;

namespace RensaZa.Database;

/// <summary>
/// What a row needs of its table: the columns by name and the column shown as the row's name.
/// </summary>
public interface INorsavanDataTable
{
    ObservableOrderedDictionary<string, NorsavanDataColumn> Columns { get; }

    string DisplayColumn { get; }
}
