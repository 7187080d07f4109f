/*
 * A text box with a clear button whose Text property binds two-way by default. Each change updates
 * the binding source and then raises TextChanged. The X button clears Text and raises XClicked.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Telreria.TechClient
{
    /// <summary>
    /// A search text box with a clear button. Text binds two-way; TextChanged is raised after the
    /// bound source holds the new text.
    /// </summary>
    public partial class SearchBoxControl : UserControl
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(nameof(Text), typeof(string), typeof(SearchBoxControl),
            new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, TextPropertyChanged));
        public string Text { get { return (string)GetValue(TextProperty); } set { SetValue(TextProperty, value); } }

        public event EventHandler? TextChanged;
        public event EventHandler? XClicked;

        public SearchBoxControl()
        {
            InitializeComponent();
        }

        private static void TextPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            if (sender is SearchBoxControl box)
            {
                // Pushing to the source first means a TextChanged handler that reads the bound
                // view model sees the new text. With no binding, nothing is pushed.
                box.GetBindingExpression(TextProperty)?.UpdateSource();
                box.TextChanged?.Invoke(box, EventArgs.Empty);
            }
        }

        private void ButtonX_Click(object sender, RoutedEventArgs e)
        {
            // Clearing through Text raises TextChanged before XClicked, unless the text was
            // already empty; then only XClicked fires.
            Text = "";
            XClicked?.Invoke(this, EventArgs.Empty);
        }
    }
}
