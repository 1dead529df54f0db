/*
 * A Syncfusion text input layout that validates the control placed in it. The rules come from the
 * ValidationAttributes on one reflected property, with an optional IDataErrorInfo model as a
 * fallback. ValidationStrategy decides when a check runs: when Content loses focus, when
 * ValidationValue changes, or only when a shared ValidationHandle asks. Changing HideErrorText
 * also re-checks at once. Each check sets HasError and ErrorText, and those changes in turn decide
 * whether space is reserved for the assistive labels. A ValidationHandle can drive several
 * layouts: each one validates itself and adds its result to one shared ValidationArgs.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using Microsoft.Maui.Controls;
using Syncfusion.Maui.Core;

namespace RensaZa.Views
{
    public class ValidationLayout : SfTextInputLayout
    {
        /// <summary>
        /// A BindableProperty passed in is coerced into a ValidationProperty. Any value of another
        /// type becomes null through the "as" cast.
        /// </summary>
        public static readonly BindableProperty ValidationPropertyProperty = BindableProperty.Create(
            nameof(ValidationPropertyProperty),
            typeof(object),
            typeof(ValidationLayout),
            default(object?),
            BindingMode.OneWay,
            propertyChanged: (bindable, _, newValue) =>
            {
                var typed = (ValidationLayout)bindable;
                var prop = (ValidationProperty)newValue;
                // Resolves the property by name with reflection. If no public property matches,
                // this is null, and both the attribute checks and the model lookup are skipped.
                typed._validationProperty = prop.DeclaringType.GetProperty(prop.PropertyName);
            },
            coerceValue: (_, value) => value is BindableProperty p ? new ValidationProperty(p) : value as ValidationProperty);

        /// <summary>
        /// When set, this value is validated in place of the control's own value. Each change is
        /// handled by the current strategy, with Content as the sender.
        /// </summary>
        public static readonly BindableProperty ValidationValueProperty = BindableProperty.Create(
            nameof(ValidationValue),
            typeof(object),
            typeof(ValidationLayout),
            default(object?), // if you use decimal, default(int) will not work
            BindingMode.OneWay,
            propertyChanged: (bindable, _, _) =>
            {
                var typed = (ValidationLayout)bindable;
                typed.OnValidationValueChanged(typed.Content);
            });

        /// <summary>
        /// By default, validation runs only when the content loses focus.
        /// </summary>
        public static readonly BindableProperty ValidationStrategyProperty = BindableProperty.Create(
            nameof(ValidationStrategy),
            typeof(ValidationStrategy),
            typeof(ValidationLayout),
            ValidationStrategy.OnFocusLost);

        /// <summary>
        /// Re-validates immediately, whatever the strategy, so ErrorText is shown or hidden to
        /// match the new setting.
        /// </summary>
        public static readonly BindableProperty HideErrorTextProperty = BindableProperty.Create(
            nameof(HideErrorText),
            typeof(bool),
            typeof(ValidationLayout),
            default(bool),
            BindingMode.OneWay,
            propertyChanged: (bindable, _, _) =>
            {
                var typed = (ValidationLayout)bindable;
                typed.Validate(typed.Content);
            });

        /// <summary>
        /// Moves the subscription from the old handle to the new one, so the layout only ever
        /// answers the handle currently bound.
        /// </summary>
        public static readonly BindableProperty ValidationHandleProperty = BindableProperty.Create(
            nameof(ValidationHandle),
            typeof(ValidationHandle),
            typeof(ValidationLayout),
            default(ValidationHandle?),
            BindingMode.OneWay,
            propertyChanged: (bindable, oldValue, newValue) =>
            {
                var typed = (ValidationLayout)bindable;

                if (oldValue is ValidationHandle old)
                {
                    old.OnValidate -= typed.OnValidationHandleValidate;
                }

                if (newValue is ValidationHandle nev)
                {
                    nev.OnValidate += typed.OnValidationHandleValidate;
                }
            });

        /// <summary>
        /// Has no change callback, so assigning a model does not trigger validation. It is used on
        /// the next check.
        /// </summary>
        public static readonly BindableProperty ValidationModelProperty = BindableProperty.Create(
            nameof(ValidationModel),
            typeof(IDataErrorInfo),
            typeof(ValidationLayout),
            defaultValue: null);

        /// <summary>
        /// Remembered so its Unfocused handler can be removed when Content is replaced.
        /// </summary>
        private VisualElement _currentValidationSource;
        private PropertyInfo _validationProperty;

        public ValidationLayout()
        {
            // Computes the initial reserved space before any text has been set.
            UpdateAssistiveLableVisibility();

            PropertyChanged += (_, args) =>
            {
                // Replacing Content moves the focus-lost subscription to the new control.
                if (args.PropertyName == "Content")
                {
                    UpdateValidationSourceValue(Content);
                }

                if (args.PropertyName is "ErrorText" or "HelperText" or "HasError")
                {
                    // Reserved space depends on these three properties, so it is recomputed
                    // whenever any of them changes.
                    UpdateAssistiveLableVisibility();
                }
            };
        }

        /// <summary>
        /// Optional: Specify a model, that contains an <see cref="IDataErrorInfo.Item"><code>this[String columnName]</code></see> implementation.
        /// </summary>
        public IDataErrorInfo ValidationModel
        {
            get => (IDataErrorInfo)GetValue(ValidationModelProperty);
            set => SetValue(ValidationModelProperty, value);
        }

        public object ValidationProperty
        {
            get => (ValidationProperty)GetValue(ValidationPropertyProperty);
            set => SetValue(ValidationPropertyProperty, value);
        }

        public object ValidationValue
        {
            get => GetValue(ValidationValueProperty);
            set => SetValue(ValidationValueProperty, value);
        }

        public ValidationStrategy ValidationStrategy
        {
            get => (ValidationStrategy)GetValue(ValidationStrategyProperty);
            set => SetValue(ValidationStrategyProperty, value);
        }

        public bool HideErrorText
        {
            get => (bool)GetValue(HideErrorTextProperty);
            set => SetValue(HideErrorTextProperty, value);
        }

        public ValidationHandle ValidationHandle
        {
            get => (ValidationHandle)GetValue(ValidationHandleProperty);
            set => SetValue(ValidationHandleProperty, value);
        }

        private void OnValidationHandleValidate(ValidationArgs arg)
        {
            Validate(Content);
            // Uses OR, so one failing layout keeps the shared result invalid. For example, with
            // three layouts where only the second fails, Validate on the handle returns false.
            arg.IsInvalid |= HasError;
        }

        private void UpdateValidationSourceValue(VisualElement element)
        {
            if (_currentValidationSource is not null)
            {
                _currentValidationSource.Unfocused -= OnValidationSourceUnfocused;
            }

            _currentValidationSource = element;

            if (_currentValidationSource is not null)
            {
                _currentValidationSource.Unfocused += OnValidationSourceUnfocused;
            }
        }

        private void OnValidationSourceUnfocused(object? sender, object? _ = null)
        {
            switch (ValidationStrategy)
            {
                case ValidationStrategy.OnFocusLost:
                case ValidationStrategy.OnFocusLostAutoClear:
                    Validate(sender);
                    break;
                // ManualAutoClear only clears errors here and in OnValidationValueChanged. Its
                // errors appear only through ValidationHandle or a HideErrorText change.
                case ValidationStrategy.ManualAutoClear:
                    // Clears the error instead of validating.
                    HasError = false;
                    break;
                case ValidationStrategy.OnChange:
                    break;
                default:
                    // Any strategy value not listed here throws.
                    throw new ArgumentOutOfRangeException();
            }
        }

        private void OnValidationValueChanged(object? sender)
        {
            switch (ValidationStrategy)
            {
                case ValidationStrategy.OnChange:
                    Validate(sender);
                    break;
                case ValidationStrategy.OnFocusLostAutoClear:
                case ValidationStrategy.ManualAutoClear:
                    HasError = false;
                    break;
                case ValidationStrategy.OnFocusLost:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private void Validate(object? sender)
        {
            // A non-null ValidationValue wins. Otherwise the value is read by control type: an
            // Entry with Text "abc" gives "abc". Any other control gives null.
            var value = ValidationValue ?? sender switch
            {
                Entry entry => entry.Text,
                DatePicker picker => picker.Date,
                TimePicker timePicker => timePicker.Time,
                _ => null
            };

            // Takes the ErrorMessage of the first attribute that rejects the value. If that
            // attribute has no ErrorMessage set, error stays null and the value counts as valid.
            var error = _validationProperty?.GetCustomAttributes<ValidationAttribute>()
                .FirstOrDefault(attribute => !attribute.IsValid(value))?.ErrorMessage;

            if (error is null && ValidationModel is not null && _validationProperty is not null)
            {
                // The model is asked only when no attribute failed. Only null means valid, so an
                // empty string returned by the model still marks an error.
                error = ValidationModel[_validationProperty.Name];
            }

            var hasError = error is not null;
            HasError = hasError;

            // With HideErrorText, HasError keeps its value but no message is shown. When there is
            // no error, the text becomes empty rather than null.
            ErrorText = HideErrorText ? null : error ?? string.Empty;
        }


        private void UpdateAssistiveLableVisibility()
        {
            // Space is reserved when there is helper text, or when an error with a non-empty
            // message is showing.
            ReserveSpaceForAssistiveLabels = !string.IsNullOrEmpty(HelperText)
                                             || (HasError && !string.IsNullOrEmpty(ErrorText));
        }
    }

    public class ValidationArgs : EventArgs
    {
        /// <summary>
        /// One instance is shared by every subscriber of a single ValidationHandle.Validate call,
        /// so the flag only ever goes from false to true.
        /// </summary>
        public bool IsInvalid { get; set; } = false;
    }

    public class ValidationProperty
    {
        public ValidationProperty(Type declaringType, string propertyName)
        {
            DeclaringType = declaringType;
            PropertyName = propertyName;
        }

        /// <summary>
        /// Takes the declaring type and name from the BindableProperty. A CLR property with the
        /// same name must exist on that type for the reflection lookup to find it.
        /// </summary>
        public ValidationProperty(BindableProperty property) : this(property.DeclaringType!, property.PropertyName)
        {
        }

        public Type DeclaringType { get; }

        public string PropertyName { get; }
    }

    public class ValidationHandle
    {
        public event Action<ValidationArgs>? OnValidate;

        /// <summary>
        /// Returns true when no subscriber flagged the input as invalid, and also when there are no
        /// subscribers at all.
        /// </summary>
        public bool Validate()
        {
            var args = new ValidationArgs();

            OnValidate?.Invoke(args);

            return !args.IsInvalid;
        }
    }
}
