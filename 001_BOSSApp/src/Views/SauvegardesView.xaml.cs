using System.Windows.Controls; // for UserControl

namespace BOSS.App.Views
{
    // partial class = half here, half in the .xaml (x:Class matches this namespace+class,
    // InitializeComponent() calls Application.LoadComponent(...)).
    public partial class SauvegardesView : UserControl
    {
        /// <summary>
        /// The markup is loaded by InitializeComponent, so nothing here may touch named elements
        /// before that call.
        /// </summary>
        public SauvegardesView()
        {
            InitializeComponent();   // built from the XAML
        }
    }
}
