using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Displays a value that can be increased or decreased by using a mouse, or keyboard.
    /// </summary>
    /// <example>
    /// Here is an example of how to create a NumericSpinner control on your page.  This example will
    /// display a NumericSpinner that will allow input from 25 to 95 with a step size of 1.
    /// <code lang="XAML">
    /// <![CDATA[
    /// <dc:NumericSpinner Minimum="25" Maximum="95" Increment="1" Value="75" />
    /// ]]>
    /// </code>
    /// </example>
    public class NumericSpinner : Control
    {
        #region Constructors

        /// <summary>
        /// Creates a new instance of the NumericSpinner class.
        /// </summary>
        public NumericSpinner()
        {
        }

        #endregion

        #region Public routed events

        /// <summary>
        /// Identifies the ValueChanged routed event.
        /// </summary>
        public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent(
            "ValueChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(NumericSpinner));

        /// <summary>
        /// Occurs when the Value property is changed, either by an internal
        /// operation (clicking increment, decrement, or dragging the thumb) or
        /// by external input (typing text into the TextBox or direct setting of the Value.)
        /// </summary>
        /// <seealso cref="Value"/>
        public event RoutedEventHandler ValueChanged
        {
            add { AddHandler(ValueChangedEvent, value); }
            remove { RemoveHandler(ValueChangedEvent, value); }
        }

        #endregion

        #region Public CLR properties

        /// <summary>
        /// Gets or sets when the buttons will be visible
        /// </summary>
        public Visibility ButtonVisibility
        {
            get { return (Visibility)GetValue(ButtonVisibilityProperty); }
            set { SetCurrentValue(ButtonVisibilityProperty, value); }
        }

        /// <summary>
        /// Gets or sets the time, in milliseconds, that the RepeatButton will wait before starting
        /// to increase the value.
        /// </summary>
        public int Delay
        {
            get { return (int)GetValue(DelayProperty); }
            set { SetCurrentValue(DelayProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value that will be added or subtracted from the Value when
        /// the increment and decrement buttons are pressed.
        /// </summary>
        /// <remarks>
        /// If this value is NaN, the default calculation is used.
        /// </remarks>
        /// <seealso cref="Value"/>
        public double Increment
        {
            get { return (double)GetValue(IncrementProperty); }
            set { SetCurrentValue(IncrementProperty, value); }
        }

        /// <summary>
        /// Gets or sets the time, in milliseconds, between each value change
        /// "step" when a RepeatButton is pressed.
        /// </summary>
        public double Interval
        {
            get { return (double)GetValue(IntervalProperty); }
            set { SetCurrentValue(IntervalProperty, value); }
        }

        /// <summary>
        /// Gets or sets whether the user will be able to enter text into the TextBox.
        /// </summary>
        public bool IsTextBoxReadOnly
        {
            get { return (bool)GetValue(IsTextBoxReadOnlyProperty); }
            set { SetCurrentValue(IsTextBoxReadOnlyProperty, value); }
        }

        /// <summary>
        /// Gets or sets the upper limit of the value this instance will allow.
        /// </summary>
        /// <seealso cref="Minimum"/>
        public double Maximum
        {
            get { return (double)GetValue(MaximumProperty); }
            set { SetCurrentValue(MaximumProperty, value); }
        }

        /// <summary>
        /// Gets or sets the lower limit of the value this instance will allow.
        /// </summary>
        /// <seealso cref="Maximum"/>
        public double Minimum
        {
            get { return (double)GetValue(MinimumProperty); }
            set { SetCurrentValue(MinimumProperty, value); }
        }

        /// <summary>
        /// Gets or sets what string will be displayed in the TextBox when the Value
        /// is null. If this value is null, the empty string is used instead.
        /// </summary>
        public string NullValueDisplayString
        {
            get { return (string)GetValue(NullValueDisplayStringProperty); }
            set { SetCurrentValue(NullValueDisplayStringProperty, value); }
        }

        /// <summary>
        /// Gets or sets the number of digits that will be parsed after the decimal point.
        /// Or, if ValueFormat is specified, the number of digits after the decimal
        /// point that will be displayed.
        /// </summary>
        /// <seealso cref="ValueFormat"/>
        public int? Precision
        {
            get { return (int?)GetValue(PrecisionProperty); }
            set { SetCurrentValue(PrecisionProperty, value); }
        }

        /// <summary>
        /// Gets or sets whether the TextBox will prevent non-numeric characters from being entered.
        /// </summary>
        public bool RejectNonNumericCharacters
        {
            get { return (bool)GetValue(RejectNonNumericCharactersProperty); }
            set { SetCurrentValue(RejectNonNumericCharactersProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value that will be applied to the Style property
        /// of the RepeatButton controls in the NumericSpinner's template.
        /// </summary>
        public Style RepeatButtonStyle
        {
            get { return (Style)GetValue(RepeatButtonStyleProperty); }
            set { SetCurrentValue(RepeatButtonStyleProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value that will be applied to the Style property
        /// of the TextBox control in the NumericSpinner's template.
        /// </summary>
        public Style TextBoxStyle
        {
            get { return (Style)GetValue(TextBoxStyleProperty); }
            set { SetCurrentValue(TextBoxStyleProperty, value); }
        }

        /// <summary>
        /// Gets or sets the number of the Value property. Value must be convertable
        /// to/from Double.
        /// </summary>
        /// <seealso cref="ValueChanged"/>
        public object Value
        {
            get { return GetValue(ValueProperty); }
            set { SetCurrentValue(ValueProperty, value); }
        }

        /// <summary>
        /// Gets or sets the format used for display if Value is is displayed.
        /// </summary>
        /// <value>
        ///   <para>
        ///     This format is only used for display purposes.
        ///   </para>
        ///   <para>
        ///     <c>null</c> or empty strings mean use the Value's <c>ToString</c> method.
        ///   </para>
        ///   <para>
        ///     Composite formats such as <c>{0}</c> or <c>{0:#,##0.0}</c> are
        ///     not permitted. If set, then the Value is formatted with the
        ///     standard numeric strings like <c>N</c> (e.g. <c>N2</c>).
        ///   </para>
        /// </value>
        /// <example>
        /// To make a value be formatted as percent,
        /// with a single decimal point, you would use this.
        /// <code XAML="NumericSpinner">
        ///   <![CDATA[
        /// <dc:NumericSpinner ValueFormat="P1" ... />
        /// ]]></code>
        /// </example>
        public string ValueFormat
        {
            get { return (string)GetValue(ValueFormatProperty); }
            set { SetCurrentValue(ValueFormatProperty, value); }
        }

        /// <summary>
        /// Gets or sets the type of Value. This controls validation and ranges for
        /// Value, as well as how the text is converted to a number.
        /// </summary>
        public Type ValueType
        {
            get { return (Type)GetValue(ValueTypeProperty); }
            set { SetCurrentValue(ValueTypeProperty, value); }
        }

        #endregion

        #region Public DependencyProperties

        /// <summary>
        /// Identifies the ButtonVisibility DependencyProperty
        /// </summary>
        public static readonly DependencyProperty ButtonVisibilityProperty =
            DependencyProperty.Register(nameof(ButtonVisibility), typeof(Visibility), typeof(NumericSpinner),
                new UIPropertyMetadata(Visibility.Visible));

        /// <summary>
        /// Identifies the Delay Dependency property.
        /// </summary>
        public static readonly DependencyProperty DelayProperty =
            DependencyProperty.Register(nameof(Delay), typeof(int), typeof(NumericSpinner),
                new UIPropertyMetadata(SystemParameters.KeyboardDelay * 250 + 250));

        /// <summary>
        /// Identifies the Increment Dependency property.
        /// </summary>
        public static readonly DependencyProperty IncrementProperty =
            DependencyProperty.Register(nameof(Increment), typeof(double), typeof(NumericSpinner),
                new UIPropertyMetadata(double.NaN));

        /// <summary>
        /// Identifies the Interval Dependency property.
        /// </summary>
        public static readonly DependencyProperty IntervalProperty =
            DependencyProperty.Register(nameof(Interval), typeof(double), typeof(NumericSpinner),
                new UIPropertyMetadata(double.NaN));

        /// <summary>
        /// Identifies the IsTextBoxReadOnly dependency property.
        /// </summary>
        public static readonly DependencyProperty IsTextBoxReadOnlyProperty =
            DependencyProperty.Register(nameof(IsTextBoxReadOnly), typeof(bool), typeof(NumericSpinner),
                new UIPropertyMetadata(false, (s, e) => ((NumericSpinner)s)
                    .HandleIsTextBoxReadOnlyChanged((bool)e.NewValue)));

        /// <summary>
        /// Identifies the Maximum Dependency property.
        /// </summary>
        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(NumericSpinner),
                new UIPropertyMetadata(double.PositiveInfinity, (s, e) => s.CoerceValue(ValueProperty)));

        /// <summary>
        /// Identifies the Minimum Dependency property.
        /// </summary>
        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register(nameof(Minimum), typeof(double), typeof(NumericSpinner),
                new UIPropertyMetadata(double.NegativeInfinity, (s, e) => s.CoerceValue(ValueProperty)));

        /// <summary>
        /// Identifies the NullValueDisplayString dependency property.
        /// </summary>
        public static readonly DependencyProperty NullValueDisplayStringProperty =
            DependencyProperty.Register(nameof(NullValueDisplayString), typeof(string), typeof(NumericSpinner),
                new UIPropertyMetadata(null));

        /// <summary>
        /// Identifies the Precision Dependency property.
        /// </summary>
        public static readonly DependencyProperty PrecisionProperty =
            DependencyProperty.Register(nameof(Precision), typeof(int?), typeof(NumericSpinner),
                new UIPropertyMetadata(null,
                    (s, e) => ((NumericSpinner)s).UpdateDisplayFromValue(s.GetValue(ValueProperty)),
                    coerceValueCallback: (s, v) => (v as int?)?.CompareTo(0) < 0 ? null : v));

        /// <summary>
        /// Identifies the RejectNonNumericCharacters dependency property.
        /// </summary>
        public static readonly DependencyProperty RejectNonNumericCharactersProperty =
            DependencyProperty.Register(nameof(RejectNonNumericCharacters), typeof(bool), typeof(NumericSpinner),
                new UIPropertyMetadata(true));

        /// <summary>
        /// Identifies the RepeatButtonStyle Dependency property.
        /// </summary>
        public static readonly DependencyProperty RepeatButtonStyleProperty =
            DependencyProperty.Register(nameof(RepeatButtonStyle), typeof(Style), typeof(NumericSpinner),
                new UIPropertyMetadata(null));

        /// <summary>
        /// Identifies the TextBoxStyle Dependency property.
        /// </summary>
        public static readonly DependencyProperty TextBoxStyleProperty =
            DependencyProperty.Register(nameof(TextBoxStyle), typeof(Style), typeof(NumericSpinner),
                new UIPropertyMetadata(null));

        /// <summary>
        /// Identifies the Value dependency property.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(nameof(Value), typeof(object), typeof(NumericSpinner),
                new FrameworkPropertyMetadata(default(object), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    (s, e) => ((NumericSpinner)s).HandleValueChanged(e.NewValue),
                    coerceValueCallback: (s, v) =>
                    {
                        // Shortcut change if v is null.
                        if (v == null)
                            return null;

                        // Let's pretend v is a string, and we are parsing it.
                        if (v is string)
                        {
                            // A string Value is parsed here, inside coercion, so bindings and XAML
                            // can supply text and still store a number.
                            var text = (string)v;
                            var valueType = (Type)s.GetValue(ValueTypeProperty);
                            if (valueType != null)
                                v = text.ToNumber(valueType) ?? v;
                            else
                            {
                                // With no ValueType the text is tried as a double, and on success
                                // ValueType is fixed to double so later parses and formatting
                                // agree with it.
                                if (double.TryParse(text, out var numDouble))
                                {
                                    v = numDouble;
                                    s.SetValue(ValueTypeProperty, typeof(double));
                                }
                            }
                        }
                        // A string that failed to parse stays a string; it is not numeric, so it
                        // skips clamping and is returned as is.
                        var valueTypeFinal = v.GetType();
                        if (valueTypeFinal.IsNumeric())
                        {
                            // Clamping compares as double and converts the limit back to the
                            // value's own type, so an int Value stays an int. Minimum wins when
                            // Minimum exceeds Maximum.
                            var valueDouble = v.ToDouble();
                            var minimum = (double)s.GetValue(MinimumProperty);
                            if (valueDouble < minimum)
                                v = Convert.ChangeType(minimum, v.GetType());
                            else
                            {
                                var maximum = (double)s.GetValue(MaximumProperty);
                                if (valueDouble > maximum)
                                    v = Convert.ChangeType(maximum, v.GetType());
                            }
                        }
                        return v;
                    }));

        /// <summary>
        /// Identifies the ValueFormat Dependency property.
        /// </summary>
        public static readonly DependencyProperty ValueFormatProperty =
            DependencyProperty.Register(nameof(ValueFormat), typeof(string), typeof(NumericSpinner),
                new UIPropertyMetadata(null,
                    (s, e) => ((NumericSpinner)s).UpdateDisplayFromValue(s.GetValue(ValueProperty))));

        /// <summary>
        /// Identifies the ValueType dependency property.
        /// </summary>
        public static readonly DependencyProperty ValueTypeProperty =
            DependencyProperty.Register(nameof(ValueType), typeof(Type), typeof(NumericSpinner),
                new UIPropertyMetadata(null, null,
                    coerceValueCallback: (DependencyObject s, object v) =>
                    {
                        // A nullable ValueType is stored as its underlying type and only
                        // remembered through _IsNullable, so clearing the text can later set Value
                        // to null instead of clearing it.
                        var valueType = v as Type;
                        if (valueType != null && valueType.IsNullable())
                        {
                            ((NumericSpinner)s)._IsNullable = true;
                            return Nullable.GetUnderlyingType(valueType);
                        }
                        return v;
                    }));

        /// <summary>
        /// The resource key must exist before any instance looks it up, so it is built in the
        /// static constructor.
        /// </summary>
        static NumericSpinner()
        {
            // Resource key for the out-of-range exception message.
            ValueOutOfRangeExceptionStringKey = new ComponentResourceKey(typeof(NumericSpinner),
                nameof(ValueOutOfRangeExceptionStringKey));

            // Override the metadata of the DefaultStyleKey property.  The control will now use the
            // default StaticResource with the key: {x:Type NumericSpinner}
            DefaultStyleKeyProperty.OverrideMetadata(typeof(NumericSpinner),
                new FrameworkPropertyMetadata(typeof(NumericSpinner)));
        }

        #endregion

        #region Public resource keys

        /// <summary>
        /// Exception Message resource key.
        /// </summary>
        public static readonly ComponentResourceKey ValueOutOfRangeExceptionStringKey;
        #endregion

        #region Public methods

        /// <summary>
        /// Builds the visual tree for the instance when a new template is applied.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            var upButton =
                GetTemplateChild("UpButton") as RepeatButton;
            var downButton =
                GetTemplateChild("DownButton") as RepeatButton;
            // Each template part is optional; a template that lacks one simply loses that
            // behaviour.
            _TextBox = GetTemplateChild("TextBox") as TextBox;

            if (upButton != null)
            {
                upButton.Command = new RelayCommand(IncreaseCommandExecuted, IncreaseCommandCanExecute);
                // Double clicks are handled separately so the second click of a fast pair still
                // counts as a step.
                upButton.PreviewMouseDoubleClick += HandleButtonDoubleClick;
            }
            if (downButton != null)
            {
                downButton.Command = new RelayCommand(DecreaseCommandExecuted, DecreaseCommandCanExecute);
                downButton.PreviewMouseDoubleClick += HandleButtonDoubleClick;
            }
            if (_TextBox != null)
            {
                _TextBox.LostFocus += HandleTextBoxLostFocus;
                _TextBox.PreviewTextInput += HandleTextBoxTextInput;
                _TextBox.TextChanged += HandleTextBoxTextChanged;
                // Padding is copied only when set on the spinner, so the TextBox style's own
                // padding otherwise stays in force.
                if (!PaddingProperty.IsUnsetValue(this))
                    _TextBox.Padding = this.Padding;

                UpdateDisplayFromValue(Value);
            }

            // When both are still null, a binding may supply the type; posting at ContextIdle
            // waits until bindings have resolved.
            if (Value == null && ValueType == null)
            {
                    // We cannot immediately EnsureValueType here, because the ValueProperty binding is not yet resolved.
                    // It will be determined async.
                Dispatcher.BeginInvoke(new Action(EnsureValueType),
                    DispatcherPriority.ContextIdle);
            }
        }

        /// <summary>
        /// Invoked before the PreviewKeyDown event occurs.
        /// </summary>
        /// <remarks>
        /// <para>
        /// Detects keyboard input "steps" (i.e. pressing of up or down arrow keys).
        /// </para>
        /// <para>
        /// This event may not get raised if the focus is in a ButtonBase control.
        /// </para>
        /// </remarks>
        /// <param name="e"></param>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Down)
            {
                // Focus can sit on an element inside the button, so the search walks up to the
                // enclosing RepeatButton.
                if (!(e.OriginalSource is RepeatButton repeatButton))
                    repeatButton = ((DependencyObject)e.OriginalSource).GetVisualParent<RepeatButton>();
                // Down from the up button moves focus to the next element, presumably the down
                // button; Up does the reverse, giving arrow navigation between the two.
                if (repeatButton != null && repeatButton.Name == "UpButton")
                {
                    repeatButton.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Up)
            {
                if (!(e.OriginalSource is RepeatButton repeatButton))
                    repeatButton = ((DependencyObject)e.OriginalSource).GetVisualParent<RepeatButton>();
                if (repeatButton != null && repeatButton.Name == "DownButton")
                {
                    repeatButton.MoveFocus(new TraversalRequest(FocusNavigationDirection.Previous));
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Raises the <see cref="ValueChanged"/> event.
        /// </summary>
        protected virtual void OnValueChanged()
        {
            var newEventArgs = new RoutedEventArgs(ValueChangedEvent, this);
            RaiseEvent(newEventArgs);
        }
        #endregion

        #region Private instance properties
        /// <summary>
        /// Editing means keyboard focus is in the TextBox; while editing, Value changes do not
        /// rewrite the text the user is typing.
        /// </summary>
        private bool IsEditing => _TextBox != null && _TextBox.IsKeyboardFocusWithin;
        #endregion

        #region Private common event handlers

        #region Button handlers

        /// <summary>
        /// Marked handled first so the double click is not also processed elsewhere; the button is
        /// shown pressed and the command runs once more.
        /// </summary>
        private static void HandleButtonDoubleClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            var button = (RepeatButton)sender;
            VisualStateManager.GoToState(button, "MouseDown", true);
            var command = button.Command;
            if (command.CanExecute(button.CommandParameter))
                command.Execute(button.CommandParameter);
        }
        private TextBox _TextBox;
        private void IncreaseCommandExecuted(object param)
        {
            var value = GetValueAsDouble();
            var increment = EnsureIncrement();
            var newValue = Math.Min(Maximum, value + increment);
            // An integral ValueType cannot hold a step past its own range; it stops at the edge.
            if (ValueType != null && ValueType.IsNumericIntegral())
                newValue = Math.Min(newValue, Convert.ToDouble(ValueType.GetField("MaxValue").GetValue(null)));

            // Snaps tiny results to zero so repeated float steps land on 0 exactly. Example: 0.1
            // stepped down from 0.1000000001 by 0.1 gives about 1e-10, below 1e-6, so 0.
            if (Math.Abs(newValue) < 1e-5 * increment)
                newValue = 0;

            // Converting back to ValueType keeps the bound property's type; Convert.ChangeType to
            // an integral type rounds the double.
            Value = (ValueType != null) ? Convert.ChangeType(newValue, ValueType, CultureInfo.CurrentUICulture) : newValue;
        }
        private bool IncreaseCommandCanExecute(object param)
        {
            var value = GetValueAsDouble();
            if (double.IsNaN(value))
                return false;

            // Stepping up is disabled at Maximum and when Value cannot be read as a number.
            return !double.IsNaN(value) && value < Maximum;
        }

        private void DecreaseCommandExecuted(object param)
        {
            var value = GetValueAsDouble();
            var increment = EnsureIncrement();
            var newValue = Math.Max(Minimum, value - increment);
            if (ValueType != null && ValueType.IsNumericIntegral())
                newValue = Math.Max(newValue, Convert.ToDouble(ValueType.GetField("MinValue").GetValue(null)));

            if (Math.Abs(newValue) < 1e-5 * increment)
                newValue = 0;

            Value = (ValueType != null) ? Convert.ChangeType(newValue, ValueType, CultureInfo.CurrentUICulture) : newValue;
        }
        private bool DecreaseCommandCanExecute(object param)
        {
            var value = GetValueAsDouble();
            if (double.IsNaN(value))
                return false;

            return !double.IsNaN(value) && value > Minimum;
        }

        private double GetValueAsDouble()
        {
            // A null Value is treated as 0, so stepping from empty starts at 0 plus or minus one
            // increment.
            var originalValue = Value;
            if (originalValue == null)
                return 0;

            try
            {
                return (double)Convert.ChangeType(originalValue, typeof(double));
            }
            catch
            {
                // Any non-numeric Value yields NaN, which disables both step commands.
                return double.NaN;
            }
        }

        /// <summary>
        /// With Increment NaN, integral types step by 1 and others by a 200th of the range, capped
        /// at 1. Example: range 0..10 gives 0.05; unbounded range gives infinity, capped to 1. The
        /// result is written back, so it is computed once.
        /// </summary>
        private double EnsureIncrement()
        {
            var increment = Increment;
            if (double.IsNaN(increment))
            {
                var valueType = ValueType;
                if (valueType != null && valueType.IsNumericIntegral())
                    increment = 1;
                else
                {
                    increment = Math.Min(1, (Maximum - Minimum) / 200);
                    // A zero range would give a zero step, so 1 is used instead.
                    if (increment == 0)
                        increment = 1;
                }
                Increment = increment;
            }
            return increment;
        }

        #endregion

        #region Change, Lost Focus event handlers
        private bool _IsNullable;
        private void HandleValueChanged(object newValue)
        {
            // The first numeric Value fixes ValueType if none was set.
            if (ValueType == null && newValue != null)
            {
                var valueType = newValue.GetType();
                if (valueType.IsNumeric())
                    ValueType = newValue.GetType();
            }
            if (!IsEditing)
                UpdateDisplayFromValue(newValue);
            // ValueChanged fires on every change, including ones coming from typing.
            OnValueChanged();
        }
        private void HandleIsTextBoxReadOnlyChanged(bool isTextBoxReadOnly)
        {
            if (!isTextBoxReadOnly)
            {
                // In edit mode, so move the focus to the text box
                FocusManager.SetFocusedElement(this, _TextBox);
            }
        }
        private void HandleTextBoxLostFocus(object sender, RoutedEventArgs e)
        {
            // Leaving the TextBox reformats its text from Value, discarding partial or unparsable
            // input.
            UpdateDisplayFromValue(Value);
        }
        #endregion

        #region Text Input, Text Changed event handlers
        private void HandleTextBoxTextInput(object sender, TextCompositionEventArgs e)
        {
            if (!RejectNonNumericCharacters)
                return;

            // Don't assume that appending will be at the end - the user might be editing the middle of some text,
            // or the text is selected.
            var fullText = _TextBox.Text;
            if (_TextBox.SelectionLength > 0)
                fullText = fullText.Remove(_TextBox.SelectionStart, _TextBox.SelectionLength);
            fullText = fullText.Insert(_TextBox.SelectionStart, e.Text);

            // If we removed everything, then this is always allowed.
            if (string.IsNullOrEmpty(fullText))
                return;

            var allow = IsNumericInput(fullText, ValueType, ValueFormat);
            // Marking the event handled stops the character from reaching the TextBox.
            e.Handled = !allow;
        }

        /// <summary>
        /// Accepts text that is a number, a number wrapped in the format's prefix and suffix around
        /// a brace pair, a prefix of the double infinity or NaN names, or text that becomes a
        /// number once a digit is appended, such as "-" or "1.".
        /// </summary>
        private static bool IsNumericInput(string fullText, Type numberType, string format)
        {
            // if it is the full string, allow it
            if (fullText.IsNumber(numberType))
                return true;

            // If the format has something in it, here we handle cases where there was some last-digit formatting.
            // This also means that it will prevent users from editing something like "$3.00 USD" into "$3x.00 USD".
            // But, for this to work, we need to put the subformat AFTER the format marker for now.
            // e.g. "$0 {0}" seems to work, but "0 $ {0}" does not
            if (!string.IsNullOrEmpty(format))
            {
                var countBracketOpen = format.IndexOf('{');
                if (countBracketOpen >= 0)
                {
                    var countBracketClose = format.IndexOf('}');
                    if (countBracketClose > countBracketOpen)
                    {
                        if (countBracketOpen > 0)
                        {
                            var prefix = format.Substring(0, countBracketOpen);
                            var i = 0;
                            // Only as much of the prefix as matches is stripped, so a partly typed
                            // prefix is still accepted.
                            for (; i < prefix.Length && i < fullText.Length; ++i)
                            {
                                if (fullText[i] != prefix[i])
                                    break;
                            }
                            if (i > 0)
                                fullText = fullText.Substring(i);
                        }

                        if (countBracketClose < format.Length - 1)
                        {
                            // The suffix is shortened from its end until one matches, so a partly
                            // typed suffix is also stripped. Example: suffix " USD" and text "3 U"
                            // strips " U".
                            for (var suffix = format.Substring(countBracketClose + 1, (format.Length - countBracketClose - 1));
                                suffix.Length > 0;
                                suffix = suffix.Remove(suffix.Length - 1))
                            {
                                if (fullText.EndsWith(suffix))
                                {
                                    fullText = fullText.Remove(fullText.Length - suffix.Length);
                                    break;
                                }
                            }
                        }

                        if (fullText.IsNumber(numberType))
                            return true;
                    }
                }
            }

            // The code above doesn't work for things that aren't digits. We need to pad in a special case for Infinity, NaN, etc.
            if (numberType == typeof(double))
            {
                var infinity = double.PositiveInfinity;
                // Invariant names are used, so partial input such as "Inf" is allowed while
                // typing.
                if (infinity.ToString(CultureInfo.InvariantCulture).StartsWith(fullText))
                    return true;

                var negInfinity = double.NegativeInfinity;
                if (negInfinity.ToString(CultureInfo.InvariantCulture).StartsWith(fullText))
                    return true;

                if (double.NaN.ToString(CultureInfo.InvariantCulture).StartsWith(fullText))
                    return true;
            }

            // We need to allow the backspace.
            fullText += "1";
            return fullText.IsNumber(numberType);
        }

        private void HandleTextBoxTextChanged(object sender, TextChangedEventArgs e)
        {
            // Only user typing updates Value; text set programmatically while unfocused is not fed
            // back.
            if (IsEditing)
                UpdateValueFromText(_TextBox.Text);
        }
        #endregion
        #endregion

        #region Private instance methods

        private void UpdateValueFromText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                // Empty text sets null for nullable types; otherwise Value returns to its
                // binding's value, or to its default when it is not bound.
                if (_IsNullable)
                    Value = null;
                else if (GetBindingExpression(ValueProperty) != null)
                    GetBindingExpression(ValueProperty).UpdateTarget();
                else
                    ClearValue(ValueProperty);
            }
            else if (text == NullValueDisplayString)
                Value = null;
            else
            {
                // Unparsable text leaves Value unchanged until focus is lost and the display is
                // restored.
                var value = text.ToNumber(ValueType, ValueFormat);
                if (value != null)
                    Value = value;
            }
        }

        private void UpdateDisplayFromValue(object value)
        {
            if (_TextBox == null)
                return;

            if (value == null)
            {
                // While the user edits an empty value, the TextBox stays blank instead of showing
                // the null placeholder.
                if (_TextBox.IsKeyboardFocusWithin && !IsTextBoxReadOnly)
                    _TextBox.Text = string.Empty;
                else
                    _TextBox.Text = NullValueDisplayString;
            }
            else if (value.GetType() != ValueType)
                _TextBox.Text = Convert.ToString(value, CultureInfo.CurrentUICulture);
            else
            {
                var format = GetEffectiveValueFormat();
                // This relies on a ToString(format) extension for object values.
                _TextBox.Text = string.IsNullOrWhiteSpace(format) ? Convert.ToString(value, CultureInfo.CurrentUICulture) : value.ToString(format);
            }
        }

        private string GetEffectiveValueFormat()
        {
            var format = ValueFormat;
            if (string.IsNullOrWhiteSpace(format))
            {
                // Precision becomes an N format only for non-integral types and only when
                // ValueFormat is blank. Example: Precision 2 gives "N2", so 1234.5 shows as
                // "1,234.50" in many cultures.
                if (ValueType == null || !ValueType.IsNumericIntegral())
                {
                    var precision = Precision;
                    if (precision != null)
                        format = $"N{precision.Value}";
                }
            }
            return format;
        }

        private void EnsureValueType()
        {
            if (ValueType != null)
                return;
            if (Value != null)
            {
                ValueType = Value.GetType();
                return;
            }

            // As a last resort, the type of the bound source property sets ValueType, so a null
            // bound value still parses to that type.
            var bindingExpression = GetBindingExpression(ValueProperty);
            if (bindingExpression != null)
            {
                var pi = bindingExpression.GetBoundPropertyInfo();
                if (pi != null)
                    ValueType = pi.PropertyType;
            }
        }

        #endregion
    }
}
