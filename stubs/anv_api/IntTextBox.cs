// Stands in for the host program's plug-in API (anv_api): a WPF text box for whole numbers.
using System.Windows;
using System.Windows.Controls;

namespace Sysavik.NetViewer.Plugins.API
{
    public class IntTextBox : TextBox
    {
        public int MinValue = int.MinValue;
        public int MaxValue = int.MaxValue;

        /// <summary>
        /// Raised when the text changes to another value.
        /// </summary>
        public event RoutedEventHandler ValueChanged;

        private int value;

        /// <summary>
        /// Text that isn't a whole number in MinValue..MaxValue keeps the last good value.
        /// </summary>
        public int Value
        {
            get => value;
            set => Text = value.ToString();
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);

            if (int.TryParse(Text, out var parsed) && parsed >= MinValue && parsed <= MaxValue
                && parsed != value)
            {
                value = parsed;
                ValueChanged?.Invoke(this, new RoutedEventArgs());
            }
        }
    }
}
