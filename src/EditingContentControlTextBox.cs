/*
 * A TextBox for in-place editing that lets arrow keys at the edges of its text leave the box, lets
 * mouse clicks still drive selection when read-only, and takes start-up text from its templated
 * EditingContentControl on first keyboard focus. The preview key handler sets the shared flag for
 * such edge keys and skips the normal TextBox handling; the KeyDown handler, which runs even for
 * handled events, then clears the flag and unmarks the event so it keeps bubbling to the parent.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DevComponents.WPF.Controls
{
    [System.ComponentModel.DesignTimeVisible(false)]
    public class EditingContentControlTextBox : TextBox
    {
        #region Fields
        private bool _SpecialHandled;
        #endregion

        #region Initializtion
        /// <summary>
        /// Default Constructor
        /// </summary>
        public EditingContentControlTextBox()
        {
            // Passing true lets this handler run even after TextBox key handling has already
            // marked the event handled.
            this.AddHandler(KeyDownEvent, new KeyEventHandler(HandleKeyDown), true);
        }
        #endregion

        #region Overrides
        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Handled && IsReadOnly)
            {
                //we want to allow the click to drive the selection too
                e.Handled = false;
            }
        }

        protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            // With text selected, or a directional navigation mode other than Continue, keys get
            // normal TextBox handling and the flag is not reset.
            if (this.SelectionLength > 0 || KeyboardNavigation.GetDirectionalNavigation(this) != KeyboardNavigationMode.Continue)
            {
                base.OnPreviewKeyDown(e);
                return;
            }

            _SpecialHandled = false;
            if (e.Key == Key.Down)
            {
                // For example, in a single-line box, or with the caret on the last line, Down sets
                // the flag.
                if (LineCount == 1 || GetLineIndexFromCharacterIndex(SelectionStart) == LineCount - 1) _SpecialHandled = true;
            }
            else if (e.Key == Key.Up)
            {
                if (LineCount == 1 || GetLineIndexFromCharacterIndex(SelectionStart) == 0) _SpecialHandled = true;
            }
            else if (e.Key == Key.Left) _SpecialHandled = SelectionStart == 0;
            else if (e.Key == Key.Right) _SpecialHandled = Text == null || SelectionStart == Text.Length;

            if (!_SpecialHandled) base.OnPreviewKeyDown(e);
        }

        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);
            // The text typed to start the edit (EditingContentControl.BeginEdit) replaces the
            // value once, with the caret after it.
            var editor = TemplatedParent as EditingContentControl;
            if (editor == null || editor.InitialText == null) return;
            SetCurrentValue(TextProperty, editor.InitialText);
            editor.ClearValue(EditingContentControl.InitialTextProperty);
            CaretIndex = Text.Length;
        }

        protected override bool HandlesScrolling
        {
            get { return true; }
        }

        #endregion

        #region Event Handlers
        private void HandleKeyDown(object sender, KeyEventArgs e)
        {
            base.OnKeyDown(e);

            // Only flagged keys are unmarked, and the flag is cleared so it cannot carry over to a
            // later key.
            if (!_SpecialHandled) return;
            _SpecialHandled = false;
            e.Handled = false;
        }
        #endregion
    }
}
