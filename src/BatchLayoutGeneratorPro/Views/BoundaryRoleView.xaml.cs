using System.Windows.Controls;

namespace BatchLayoutGeneratorPro.Views
{
    /// <summary>
    /// Palette content over <see cref="ViewModels.BoundaryRoleViewModel"/>, hosted by
    /// BoundaryPaletteSet.
    /// </summary>
    public partial class BoundaryRoleView : UserControl
    {
        public BoundaryRoleView()
        {
            InitializeComponent();
        }
    }
}
