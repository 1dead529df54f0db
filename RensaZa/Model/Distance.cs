/*
 * Holds a driving distance as three linked nullable values: already driven, total, and the
 * difference between them. Each value is a bindable property. Its property-changed callback calls
 * UpdateDistances, which recomputes the value named by ChangeStrategy from the other two. The
 * IDataErrorInfo indexer reports when the values disagree.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;

namespace RensaZa.Model;

public class Distance : BindableObject, IDataErrorInfo
{
    /// <summary>
    /// Set while UpdateDistances writes its recomputed value, so the callback triggered by that
    /// write returns at once instead of starting another round.
    /// </summary>
    private bool _suppressUpdateDistance;
    
    /// <summary>
    /// Bit values 1, 2 and 4; UpdateDistances handles one kind at a time, and any other
    /// ChangeStrategy value reaches its default branch and throws.
    /// </summary>
    [Flags]
    public enum Kind
    {
        AlreadyDriven = 1 << 0,
        Total         = 1 << 1,
        Value         = 1 << 2
    }

    public Kind? LastChangedKind { get; private set; }

    public Distance()
    {
    }

    /// <summary>
    /// ChangeStrategy is still null here, so the assignments do not recompute each other and Value
    /// is set explicitly; for example, 1000 and 1050 give 50.
    /// </summary>
    public Distance(int alreadyDriven, int total)
    {
        if (alreadyDriven > total)
            throw new ArgumentException("Already driven distance must be smaller than total distance");

        AlreadyDriven = alreadyDriven;
        Total = total;
        Value = Total - AlreadyDriven;
    }

    [Required(ErrorMessage = "Bitte KM-Stand angeben")]
    [Range(0, 999999, ErrorMessage = "0-999999")]
    public int? AlreadyDriven
    {
        get => GetValue(AlreadyDrivenProperty) as int?;
        set => SetValue(AlreadyDrivenProperty, value);
    }

    [Required(ErrorMessage = "KM-Stand angeben")]
    public int? Total
    {
        get => GetValue(TotalProperty) as int?;
        set => SetValue(TotalProperty, value);
    }

    [Required(ErrorMessage = "Distanz angeben")]
    [Range(0, 500, ErrorMessage = "0-500")]
    public int? Value
    {
        get => GetValue(ValueProperty) as int?;
        set => SetValue(ValueProperty, value);
    }

    /// <summary>
    /// Names the value that UpdateDistances rewrites; null turns automatic recomputation off.
    /// </summary>
    public Kind? ChangeStrategy { get; set; }

    private void UpdateDistances(Kind source)
    {
        // A change to the property that ChangeStrategy names recomputes nothing, so only edits to
        // the other two update it.
        if (_suppressUpdateDistance || ChangeStrategy == null || ChangeStrategy == source)
            return;

        _suppressUpdateDistance = true;

        switch (ChangeStrategy)
        {
            case Kind.Total:
            {
                // Nullable arithmetic gives null when either operand is null, and null > 0 is
                // false, so missing inputs leave Total unchanged.
                var value = AlreadyDriven + Value;
                if (value > 0)
                    Total = value;
                break;
            }
            case Kind.Value:
            {
                // With ChangeStrategy Value, AlreadyDriven 1000 and Total changed to 1050, Value
                // becomes 50; a result of zero or less keeps the old Value.
                var value = Total - AlreadyDriven;
                if (value > 0)
                    Value = value;
                break;
            }
            case Kind.AlreadyDriven:
            {
                var value = Total - Value;
                // Zero is accepted here, matching the 0 lower bound of the AlreadyDriven range.
                if (value >= 0)
                    AlreadyDriven = value;
                break;
            }
            default:
                throw new ArgumentOutOfRangeException();
        }
        
        // Reached only after a recomputation; the early return above leaves LastChangedKind as it
        // was.
        LastChangedKind = source;
        _suppressUpdateDistance = false;
    }

    private bool Equals(Distance other)
    {
        if (ReferenceEquals(this, other))
            return true;

        return AlreadyDriven == other.AlreadyDriven &&
               Value == other.Value && 
               Total == other.Total;
    }

    public override bool Equals(object? other)
    {
        return other is Distance distance && Equals(distance);
    }

    public Distance Copy()
    {
        // ChangeStrategy is not copied, so the copy has recomputation off and takes all three
        // values exactly as given.
        return new Distance()
        {
            AlreadyDriven = AlreadyDriven,
            Value = Value,
            Total = Total
        };
    }

    /// <summary>
    /// The hash comes from object identity, not the three values, so it stays fixed while the
    /// values are edited.
    /// </summary>
    public override int GetHashCode()
    {
        return RuntimeHelpers.GetHashCode(this);
    }

    public static readonly BindableProperty AlreadyDrivenProperty =
        BindableProperty.Create(nameof(AlreadyDriven), typeof(int?), typeof(Distance),
            propertyChanged: (bindable, _, _) => ((Distance)bindable).UpdateDistances(Kind.AlreadyDriven),
            defaultValueCreator: _ => null);
    
    public static readonly BindableProperty TotalProperty =
        BindableProperty.Create(nameof(Total), typeof(int?), typeof(Distance),
            propertyChanged: (bindable, _, _) => ((Distance)bindable).UpdateDistances(Kind.Total),
            defaultValueCreator: _ => null);
    
    public static readonly BindableProperty ValueProperty =
        BindableProperty.Create(nameof(Value), typeof(int?), typeof(Distance),
            propertyChanged: (bindable, _, _) => ((Distance)bindable).UpdateDistances(Kind.Value),
            defaultValueCreator: _ => null);

    public string Error => null;

    /// <summary>
    /// IDataErrorInfo lookup per property; null means no error.
    /// </summary>
    public string this[string columnName] => Validate(columnName);

    private string Validate(string property)
    {
        switch (property)
        {
            case nameof(Value):
            {
                var value = Value;
                // Nullable comparison: if all three values are null, both sides are null and count
                // as equal; Total 1050, AlreadyDriven 1000 and Value 40 give the message.
                var valueFromTotal = Total - AlreadyDriven;
                if (value != valueFromTotal)
                    return $"Distanz entspricht nicht der Differenz";

                break;
            }
            
            case nameof(Total):
            {
                // Any null operand makes this comparison false, so missing values produce no
                // message here.
                if (Total < AlreadyDriven)
                    return $"Muss größer sein als bereits gefahrene Distanz";
                
                break;
            }
        }

        return null;
    }
}
