/*
 * Code-behind for the main window; the constructor only loads the XAML layout through
 * InitializeComponent.
 */
using System.Windows;

namespace AsyncCommandTester
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Constructor
        public MainWindow()
        {
            InitializeComponent();
        }
        #endregion
    }
}
