/*
 * On focus, selects the Entry's whole text by putting the cursor at 0 and stretching the selection
 * over the full length, queued on the main thread.
 */
using Microsoft.Maui.Controls;

namespace RensaZa.Utils.Behaviour;

public class SelectAllBehavior : Behavior<Entry>
{
    protected override void OnAttachedTo(Entry bindable)
    {
        bindable.Focused += EntryOnFocused;
        base.OnAttachedTo(bindable);
    }

    private static void EntryOnFocused(object sender, FocusEventArgs e)
    {
        Device.InvokeOnMainThreadAsync(() =>
        {
            var entry = (Entry) sender;
            entry.CursorPosition = 0;
            // A null Text gives a zero-length selection instead of throwing.
            entry.SelectionLength = entry.Text?.Length ?? 0;
        });
    }

    protected override void OnDetachingFrom(Entry bindable)
    {
        bindable.Focused -= EntryOnFocused;
        base.OnDetachingFrom(bindable);
    }
}
