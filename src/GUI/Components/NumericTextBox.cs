/*
 * An integer-only text box that keeps typed text, pasted text and the nullable int Value in step.
 * Keystroke text is filtered twice, by a tunnelling handler and by the OnTextInput override, so
 * only digit characters reach the base TextBox. Ctrl+V is taken over to read the clipboard
 * asynchronously, and the text is inserted only when it is all digits. Text changes are parsed
 * back into Value, and writes to Value rewrite Text. Binding validation errors on either property
 * are mirrored into HasErrors.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Input.Platform;
using System;

namespace ZalleZo.LocalApp.GUI.Components
{
    public class NumericTextBox : TextBox
    {
        /// <summary>
        /// Two-way by default so a bound view-model number follows edits; data validation is
        /// enabled so binding errors reach UpdateDataValidation.
        /// </summary>
        public static readonly DirectProperty<NumericTextBox, int?> ValueProperty =
           AvaloniaProperty.RegisterDirect<NumericTextBox, int?>(
               nameof(Value),
               o => o.Value,
               (o, v) => o.Value = v,
               defaultBindingMode: BindingMode.TwoWay,
               enableDataValidation: true);

        /// <summary>
        /// Registered without a setter, so bindings can only read it; the control sets it itself
        /// from DataValidationErrors.
        /// </summary>
        public static readonly DirectProperty<NumericTextBox, bool> HasErrorsProperty =
            AvaloniaProperty.RegisterDirect<NumericTextBox, bool>(
                nameof(HasErrors),
                o => o.HasErrors);

        private int? value;

        public int? Value
        {
            get => value;
            set
            {
                SetAndRaise(ValueProperty, ref this.value, value);
                // Writing Text fires OnTextChanged, which parses the same number back and finds it
                // equal, so Value is not raised twice; null becomes an empty string, which fails
                // to parse and leaves Value null.
                Text = value?.ToString() ?? string.Empty;
            }
        }

        private bool hasErrors;
        
        public bool HasErrors
        {
            get => hasErrors;
            set => SetAndRaise(HasErrorsProperty, ref hasErrors, value);
        }

        /// <summary>
        /// Reuses TextBox's styles and template instead of looking for ones keyed on this subclass.
        /// </summary>
        protected override Type StyleKeyOverride => typeof(TextBox);

        public NumericTextBox()
        {
            // Tunnel routing lets this handler see TextInput on its way down and mark non-digit
            // input handled before it is inserted.
            this.AddHandler(TextInputEvent, OnTextInput, Avalonia.Interactivity.RoutingStrategies.Tunnel);
            this.GetObservable(TextProperty).Subscribe(OnTextChanged);
        }
        
        /// <summary>
        /// Add a class when there are validation errors
        /// </summary>
        protected override void UpdateDataValidation(AvaloniaProperty property, BindingValueType state, Exception? error)
        {
            // Only errors for Text or Value are put on the control, but HasErrors is refreshed for
            // every property.
            if (property == TextProperty || property == ValueProperty)
            {
                DataValidationErrors.SetError(this, error);
            }

            HasErrors = DataValidationErrors.GetHasErrors(this);
        }

        private void OnTextChanged(string? text)
        {
            // Example: "042" parses to 42, while "" or text beyond Int32.MaxValue fails and clears
            // Value to null; the equality check skips raising when the number is unchanged.
            if (Int32.TryParse(text, out var number))
            {
                if (value != number)
                {
                    SetAndRaise(ValueProperty, ref value, number);
                }
            }
            else if (value != null)
            {
                SetAndRaise(ValueProperty, ref value, null);
            }
        }

        private void OnTextInput(object? sender, TextInputEventArgs e)
        {
            // Prevent non-digit input
            if (!IsTextNumeric(e.Text))
            {
                e.Handled = true;
            }
        }
        
        protected override void OnTextInput(TextInputEventArgs e)
        {
            // Prevent non-numeric keyboard input
            if (!IsTextNumeric(e.Text))
            {
                // Remove unacceptable letters
                e.Handled = true;
            }
            else 
            {
                // When a valid letter is pressed, basically just append it
                base.OnTextInput(e);
            }
        }

        /// <summary>
        /// Null is not numeric, but an empty string is, since no character fails the check; a minus
        /// sign is not a digit, so negative numbers cannot be typed or pasted.
        /// </summary>
        private bool IsTextNumeric(string? text)
        {
            if (text == null)
            {
                return false;
            }

            foreach (var character in text)
            {
                if (!char.IsDigit(character))
                {
                    return false;
                }
            }
            return true;
        }
        
        protected override async void OnKeyDown(KeyEventArgs e)
        {
            // Only Ctrl+V is intercepted; every other key falls through to the base handler below.
            if(e.Key == Key.V && (e.KeyModifiers & KeyModifiers.Control) == KeyModifiers.Control)
            {
                if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
                {
                    // The clipboard read may need the UI thread, so it is awaited and not waited
                    // on: the key is handled now and the text pasted once it has been read.
                    e.Handled = true;
                    var text = lifetime.MainWindow?.Clipboard is { } clipboard ? await clipboard.TryGetTextAsync() : null;
                    if (IsTextNumeric(text))
                    {
                        // Inserted as a paste inserts it, without a second clipboard read.
                        SelectedText = text;
                    }
                }
                else
                {
                    // Without a desktop lifetime the key is swallowed and nothing is pasted.
                    e.Handled = true;
                }
            }
            
            // After a Ctrl+V, Handled is already true, so the base paste never runs and the
            // clipboard text is not inserted twice.
            if (!e.Handled)
            {
                base.OnKeyDown(e);
            }
        }
    }
}
