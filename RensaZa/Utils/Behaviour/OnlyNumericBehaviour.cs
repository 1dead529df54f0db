/*
 * Reverts any Entry edit whose new text holds a non-digit by writing the old text back; null new
 * text counts as allowed.
 */
using System.Linq;
using Microsoft.Maui.Controls;

namespace RensaZa.Utils.Behaviour;

public class OnlyNumericBehaviour : Behavior<Entry>
{
    protected override void OnAttachedTo(Entry entry)
    {
        entry.TextChanged += OnEntryTextChanged;
        base.OnAttachedTo(entry);
    }

    protected override void OnDetachingFrom(Entry entry)
    {
        entry.TextChanged -= OnEntryTextChanged;
        base.OnDetachingFrom(entry);
    }

    private static void OnEntryTextChanged(object sender, TextChangedEventArgs args)
    {
        var entry = (Entry) sender;
        // char.IsDigit checks each character, so "42" is kept while "-3" or "1.5" is reverted.
        var isOnlyNumbers = args.NewTextValue?.ToCharArray().All(char.IsDigit) ?? true;
        entry.Text = isOnlyNumbers ? args.NewTextValue : args.OldTextValue;
    }
}
