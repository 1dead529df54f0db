namespace RensaZa.Views;

/// <summary>
/// When a ValidationLayout checks its value: on leaving the field (AutoClear: and clears errors as
/// the user edits), never on its own but clearing errors as the user edits, or on every change.
/// </summary>
public enum ValidationStrategy
{
    OnFocusLost,
    OnFocusLostAutoClear,
    ManualAutoClear,
    OnChange
}
