/*
 * Provides a cache that creates one instance of a type per alias key, plus the column descriptor
 * that links a column name to its position in each row's cell list.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using RensaZa.Utils;
using Microsoft.Maui.Controls;

namespace RensaZa.Database;

public class AliasKeyHolder<T>
{
    ///<summary>Dictionary for Instantiation with AliasKey</summary>
    private static readonly Dictionary<string, T> _instances = new();

    protected string AliasKey;

    protected AliasKeyHolder(string aliasKey) => AliasKey = aliasKey;

    /// <summary>
    /// Under a lock on the shared dictionary, creates T once per key through a constructor taking
    /// the key string; later calls with that key return the same instance.
    /// </summary>
    public static T Inst(string aliasKey)
    {
        lock (_instances)
        {
            if (!_instances.ContainsKey(aliasKey))
            {
                _instances[aliasKey] =
                    (T)Activator.CreateInstance(
                        typeof(T),
                        aliasKey);
            }

            return _instances[aliasKey];
        }
    }
}

public class NorsavanDataColumn
{
    /// <summary>
    /// Position of this column's value in every row's Cells list.
    /// </summary>
    public int Index;
    public string Name;
    public INorsavanDataTable ParentTable;
}
