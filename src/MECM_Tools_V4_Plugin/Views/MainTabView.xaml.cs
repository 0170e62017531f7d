/*
 * The plugin's main view, which the host application loads: a tab for each of the three screens.
 * Its settings are in MainTabView.Settings.cs.
 */
using System.Windows.Controls;

namespace MECM_Tools_V4_Plugin.Views
{
    public partial class MainTabView : UserControl
    {
        public MainTabView()
        {
            InitializeComponent();
        }
    }
}
