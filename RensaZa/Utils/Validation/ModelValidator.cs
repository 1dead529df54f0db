/*
 * Checks a model with DataAnnotations and maps each failing member onto the controls in a layout.
 * Each control names its member through the attached ValidationSource property. The layout tree is
 * walked, and every control whose member failed gets that member's messages.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.Maui.Controls.Compatibility;
using Microsoft.Maui.Controls;

namespace RensaZa.Utils.Validation;

public static class ModelValidator
{
    /// <summary>
    /// Registered under the name "ValidationProperty" and holds the name of the model member that a
    /// control shows.
    /// </summary>
    public static readonly BindableProperty ValidationSourceProperty =
        BindableProperty.Create(
            "ValidationProperty",
            typeof(string),
            typeof(Type));
        
    private static void SetValidationSource(BindableObject bindable, string property)
    {
        bindable.SetValue(ValidationSourceProperty, property);
    }
    
    public static string GetValidationSource(BindableObject bindable)
    {
        return (string)bindable.GetValue(ValidationSourceProperty);
    }
    
    /// <summary>
    /// Returns null, not an empty sequence, when every rule passes. Otherwise it returns the
    /// (control, messages) pairs, each also reported to onError.
    /// </summary>
    public static IEnumerable<(Element, string[])> Validate<T>(
        Layout<View> layout,
        T model,
        Action<Element, string[]> onError)
    {
        if (model == null)
            throw new ArgumentException($"model must not be null");

        var vc = new ValidationContext(model);
        var results = new List<ValidationResult>();
        // Passing true checks every validation attribute, not only required fields.
        if (Validator.TryValidateObject(model, vc, results, true))
            return null;

        // Maps each member name to all of its messages, ignoring case. For example, two failures
        // on "Email" give "Email" → [first, second]. A result naming two members adds its message
        // to both, and a result naming none adds nothing.
        var members = results
            .SelectMany(result => result.MemberNames.Select(s => (s, result.ErrorMessage)))
            .GroupBy(tuple => tuple.s)
            .ToDictionary( 
                tuples => tuples.Key, 
                tuples => tuples.Select(s => s.ErrorMessage).ToArray(), 
                StringComparer.CurrentCultureIgnoreCase);

        // Visits the layout depth first, each parent before its children, and descends only into
        // Layout children, of either layout kind.
        return Flatten<Element>(layout, c => c is Microsoft.Maui.Controls.Layout l ? l.Children.OfType<Element>() : (c as Layout<View>)?.Children)
            .Select(view =>
            {
                var source = view.GetValue(ValidationSourceProperty) as string;
                // Controls with no source, or whose member passed, give a (null, null) pair that
                // the Where below drops.
                if (source == null || !members.ContainsKey(source)) return ((Element)null, (string[])null);
                var message = members[source];
                onError?.Invoke(view, message);
                return (view, message);
            })
            .Where(t => t.Item1 != null || t.Item2 != null)
            .ToList();
    }
    
    /// <summary>
    /// Each level of nesting adds one nested iterator, so deep trees cost more per item yielded.
    /// </summary>
    private static IEnumerable<T> Flatten<T>(this T src, Func<T, IEnumerable<T>> selector)
    {
        yield return src;
        var enumerable = selector.Invoke(src);
        // A null child list, as for a non-layout control, ends the descent at that element.
        if (enumerable == null) yield break;
        foreach (var c in enumerable)
        foreach (var t in c.Flatten(selector))
            yield return t;
    }
}
