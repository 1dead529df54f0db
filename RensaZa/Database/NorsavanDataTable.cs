/*
 * Keeps rows in an observable list, next to an ordered map from column name to column descriptor.
 * FromQuery runs SQL through an IDbCommand and builds one column per reader field and one row per
 * record, so each column's Index matches the cell position in every row. AddColumn and AddRow pad
 * with DBNull so that every row has one cell per column. Helpers find rows by _id or by display
 * text, and GenerateDataRowClass writes C# source for a typed row class.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.Text;
using RensaZa.Utils;

namespace RensaZa.Database;

public class NorsavanDataTable<T> : ObservableCollection<T>, INorsavanDataTable where T : NorsavanDataRow
{
    public ObservableOrderedDictionary<string, NorsavanDataColumn> Columns { get; } = new();

    /// <summary>
    /// Names the column that rows expose through AnzeigeSpalte and that GetRow(string) searches.
    /// </summary>
    public NorsavanDataTable(string displayColumn)
    {
        DisplayColumn = displayColumn;
    }

    public string DisplayColumn { get; }

    /// <summary>
    /// Tables are equal when their row and column counts match and their rows are equal pair by
    /// pair in order; column names are not compared.
    /// </summary>
    public override bool Equals(object? obj)
    {
        if (obj is not NorsavanDataTable<T> other) return false;

        if (Count != other.Count || Columns.Count != other.Columns.Count) return false;

        return this.SequenceEqual(other);
    }


    public static NorsavanDataTable<T> FromQuery(string sql, IDbCommand db, string displayColumn = "Bez")
    {
        NorsavanDataTable<T> table = new(displayColumn);
        db.CommandText = sql;

        using var reader = db.ExecuteReader();

        for (int i = 0; i < reader.FieldCount; i++)
        {
            NorsavanDataColumn col = new NorsavanDataColumn { Name = reader.GetName(i), Index = i };
            table.Columns.AddOrOverwrite(reader.GetName(i), col);
        }

        while (reader.Read())
        {
            // T must have a public parameterless constructor for Activator to create it.
            T row = (T)Activator.CreateInstance(typeof(T));
            // The parent table must be set before any cell is read, since the indexer resolves
            // column names through it.
            row.ParentTable = table;

            for (int i = 0; i < reader.FieldCount; i++)
            {
                // Cells are added in field order, so cell i belongs to the column with Index i;
                // SQL NULL arrives as DBNull.Value.
                row.Cells.Add(reader.GetValue(i));
            }

            table.Add(row);
        }

        return table;
    }

    public static implicit operator NorsavanDataTable<NorsavanDataRow> (NorsavanDataTable<T> v)
    {
        // Generic tables are invariant, so the columns and rows go into a table of the base row type.
        var table = new NorsavanDataTable<NorsavanDataRow>(v.DisplayColumn);
        // The same column and row objects are shared, not copied, and the rows keep their original
        // ParentTable.
        foreach (var column in v.Columns) table.Columns.AddOrOverwrite(column.Key, column.Value);
        foreach (var row in v) table.Add(row);
        return table;
    }

    /// <summary>
    /// The new column gets the next index and every row gains a DBNull cell; for example, a table
    /// with 3 columns gets index 3, and each row grows from 3 to 4 cells. A name that already
    /// exists throws.
    /// </summary>
    public NorsavanDataColumn AddColumn(string name)
    {
        if (!Columns.ContainsKey(name))
        {
            NorsavanDataColumn col = new NorsavanDataColumn();
            col.ParentTable = this;
            col.Name = name;
            col.Index = Columns.Count;
            Columns.AddOrOverwrite(name, col);

            foreach (T row in this)
            {
                row.Cells.Add(DBNull.Value);
            }

            return col;
        }

        throw new InvalidOperationException("Spaltennamen in einer NORSAVANDataTable müssen eindeutig sein");
    }

    /// <summary>
    /// Creates a row with one DBNull cell per column and appends it, which raises the collection's
    /// change notification.
    /// </summary>
    public NorsavanDataRow AddRow()
    {
        var row = (T) Activator.CreateInstance(typeof(T));
        row.ParentTable = this;

        for (int i = 0; i < Columns.Count; i++)
        {
            row.Cells.Add(DBNull.Value);
        }

        Add(row);
        return row;
    }


    public NorsavanDataRow GetRow(long id)
    {
        // A row without an id yet (DBNull) matches no id.
        return this.FirstOrDefault(item => item["_id"] as long? == id);
    }

    /// <summary>
    /// Returns the first row whose display column equals the text, or null when none does.
    /// </summary>
    public NorsavanDataRow GetRow(string displayColumn)
    {
        return this.FirstOrDefault(item => item.AnzeigeSpalte == displayColumn);
    }

    /// <summary>
    /// For each column except _id, scans all rows: the last non-null value decides the type, and
    /// isNullable turns false once any row holds null or DBNull. Long and double then get a '?',
    /// and the getter uses 'as' instead of a cast. Example: a column "Anz" holding 3 and DBNull
    /// gives col = 3 (long) and isNullable false, so the property is "long?" read with 'as'.
    /// Strings become DateTime when the name contains "datum" or "zeit" in any case; other types
    /// keep the placeholder type name.
    /// </summary>
    public string GenerateDataRowClass()
    {
        StringBuilder stb = new("namespace SecondLIFE");
        stb.AppendLine("{");
        stb.AppendLine("public class XXDataRow : NorsavanDataRow");
        stb.AppendLine("{");

        foreach (KeyValuePair<string, NorsavanDataColumn> item in Columns)
        {
            if (item.Key == "_id") continue;

            object col = new object();
            bool isNullable = true;

            foreach (T row in this)
            {
                object curr = row[item.Key];

                if (curr == null || curr == DBNull.Value) isNullable = false;
                else col = curr;
            }

            string type = "unkonwn";

            switch (col)
            {
                case long:
                    type = "long";
                    if (!isNullable) type += "?";
                    break;
                case string:
                    if (item.Key.ToLower().Contains("datum") || item.Key.ToLower().Contains("zeit"))
                        type = "DateTime";
                    else type = "string";
                    break;
                case double:
                    type = "double";
                    if (!isNullable) type += "?";
                    break;
            }

            if (type == "DateTime")
            {
                // DateTime properties read the column with the "|DateTime" suffix so the indexer
                // converts the value.
                stb.AppendLine("public " + type + " " + item.Key + " { get { return (DateTime)this[CallerMemberName() + \"|DateTime\"]; } }");
            }
            else
            {
                if (isNullable) stb.AppendLine("public " + type + " " + item.Key + " { get { return (" + type + ")this[CallerMemberName()]; } }");
                else stb.AppendLine("public " + type + " " + item.Key + " { get { return this[CallerMemberName()] as " + type + "; } }");
            }
        }

        stb.AppendLine("}");
        stb.AppendLine("}");

        return stb.ToString();
    }
}
