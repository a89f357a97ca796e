/*
 * A TextBlock that runs its bound Command on a left click when UseCommand is true. A click counts
 * only if the button was pressed on this element and the pointer did not leave before release.
 * Clicked is only stored for bindings; this class does not read it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TortaVanConverter
{
    public class TextBlockWithCommand: TextBlock
    {
        /// <summary>
        /// Set when the button is pressed here and cleared when the pointer leaves, so dragging out
        /// cancels the click.
        /// </summary>
        private bool _canCommandStarted;

        /// <summary>
        /// Registered without metadata, so Command defaults to null and both flags default to
        /// false.
        /// </summary>
        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.Register("Command", typeof(ICommand), typeof(TextBlockWithCommand));

        public static readonly DependencyProperty ClickedProperty =
            DependencyProperty.Register("Clicked", typeof(bool), typeof(TextBlockWithCommand));

        public static readonly DependencyProperty UseCommandProperty =
            DependencyProperty.Register("UseCommand", typeof(bool), typeof(TextBlockWithCommand));

        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        public bool Clicked
        {
            get { return (bool)GetValue(ClickedProperty); }
            set { SetValue(ClickedProperty, value); }
        }

        public bool UseCommand
        {
            get => (bool)GetValue(UseCommandProperty);
            set => SetValue(UseCommandProperty, value);
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);

            // Skipped when another handler already handled the release, UseCommand is false or the
            // command cannot execute. Command is not null-checked, so UseCommand needs a bound Command.
            if (e.Handled || !UseCommand || !_canCommandStarted || !Command.CanExecute(null)) return;

            Command.Execute(null);
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // Set before calling the base handler, so the flag is in place before any other press
            // handling.
            _canCommandStarted = true;

            base.OnMouseLeftButtonDown(e);
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            _canCommandStarted = false;

            base.OnMouseLeave(e);
        }
    }
}
