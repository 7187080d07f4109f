/*
 * Frames a password DataGrid with optional top and bottom side buttons, a search box and command
 * slots for refresh, theme swap and window search. The host supplies the grid, button lists and
 * commands through dependency properties. The constructor gives each instance its own grid and
 * lists. The two handlers only clear SearchText or run ThemeSwapCommand.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;
using TechClient.Unencrypted;
using Telreria;

namespace TechClient
{
    public partial class PasswordsControlFrame : UserControl
    {
        /// <summary>
        /// Each frame gets its own default DataGrid in the constructor, so a frame that never sets
        /// MainGrid shows a grid of its own.
        /// </summary>
        public static readonly DependencyProperty MainGridProperty =
            DependencyProperty.Register(nameof(MainGrid), typeof(DataGrid), typeof(PasswordsControlFrame), new PropertyMetadata(defaultValue: null));
        public DataGrid MainGrid
        {
            get { return (DataGrid)GetValue(MainGridProperty); }
            set { SetValue(MainGridProperty, value); }
        }

        /// <summary>
        /// Like MainGrid, each frame gets its own default list in the constructor, so buttons added
        /// to it appear only in that frame.
        /// </summary>
        public static readonly DependencyProperty SideButtonsOnTopProperty =
            DependencyProperty.Register(nameof(SideButtonsOnTop), typeof(List<Button>), typeof(PasswordsControlFrame),
            new PropertyMetadata(defaultValue: new List<Button>()));

        public List<Button> SideButtonsOnTop
        {
            get { return (List<Button>)GetValue(SideButtonsOnTopProperty); }
            set { SetValue(SideButtonsOnTopProperty, value); }
        }

        /// <summary>
        /// The constructor also replaces this registered default list per instance.
        /// </summary>
        public static readonly DependencyProperty SideButtonsOnBottomProperty =
            DependencyProperty.Register(nameof(SideButtonsOnBottom), typeof(List<Button>), typeof(PasswordsControlFrame),
            new PropertyMetadata(defaultValue: new List<Button>()));
        public List<Button> SideButtonsOnBottom
        {
            get { return (List<Button>)GetValue(SideButtonsOnBottomProperty); }
            set { SetValue(SideButtonsOnBottomProperty, value); }
        }

        /// <summary>
        /// Registered without metadata, so the command is null until a host sets it.
        /// </summary>
        public static readonly DependencyProperty RefreshCommandProperty =
            DependencyProperty.Register(nameof(RefreshCommand), typeof(ICommand), typeof(PasswordsControlFrame));
        public ICommand RefreshCommand
        {
            get { return (ICommand)GetValue(RefreshCommandProperty); }
            set { SetValue(RefreshCommandProperty, value); }
        }
        /// <summary>
        /// Also null by default, which is why LogoDoubleClick checks it before running it.
        /// </summary>
        public static readonly DependencyProperty ThemeSwapCommandProperty =
            DependencyProperty.Register(nameof(ThemeSwapCommand), typeof(ICommand), typeof(PasswordsControlFrame));
        public ICommand ThemeSwapCommand
        {
            get { return (ICommand)GetValue(ThemeSwapCommandProperty); }
            set { SetValue(ThemeSwapCommandProperty, value); }
        }

        public static readonly DependencyProperty SearchWindowsCommandProperty =
            DependencyProperty.Register(nameof(SearchWindowsCommand), typeof(ICommand), typeof(PasswordsControlFrame));
        public ICommand SearchWindowsCommand
        {
            get { return (ICommand)GetValue(SearchWindowsCommandProperty); }
            set { SetValue(SearchWindowsCommandProperty, value); }
        }

        /// <summary>
        /// Starts as an empty string; SearchX_Click sets it back to empty.
        /// </summary>
        public static readonly DependencyProperty SearchTextProperty =
            DependencyProperty.Register(nameof(SearchText), typeof(string), typeof(PasswordsControlFrame), new PropertyMetadata(""));
        public string SearchText
        {
            get { return (string)GetValue(SearchTextProperty); }
            set { SetValue(SearchTextProperty, value); }
        }

        /// <summary>
        /// SetCurrentValue runs after InitializeComponent and changes only the effective value, so
        /// a binding or style setting these properties keeps its source. Values the host assigns
        /// after construction take the place of these defaults.
        /// </summary>
        public PasswordsControlFrame()
        {
            InitializeComponent();
            SetCurrentValue(MainGridProperty, new DataGrid());
            SetCurrentValue(SideButtonsOnTopProperty, new List<Button>());
            SetCurrentValue(SideButtonsOnBottomProperty, new List<Button>());
        }

        void SearchX_Click(object sender, RoutedEventArgs e)
        {
            SearchText = string.Empty;
        }

        /// <summary>
        /// Passes the frame itself as the command parameter. A double-click does nothing while no
        /// ThemeSwapCommand is set.
        /// </summary>
        private void LogoDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (ThemeSwapCommand != null)
            {
                ThemeSwapCommand.Execute(this);
            }
        }
    }
}
