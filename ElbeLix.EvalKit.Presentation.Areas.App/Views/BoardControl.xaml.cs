/*
 * Code-behind for the control paired with BoardViewModel. It only loads its XAML and holds no
 * logic of its own.
 */
using ElbeLix.EvalKit.Presentation.Areas.App.ViewModels;
using System.Windows.Controls;

namespace ElbeLix.EvalKit.Presentation.Areas.App.Views
{
    /// <summary>
    /// Interaction logic for BoardControl.xaml
    /// </summary>
    public partial class BoardControl : UserControl
    {
        public BoardControl()
        {
            InitializeComponent();
        }
    }
}
