/*
 * Code-behind for the dialog control paired with EnterFormulaDialogViewModel. Its only work is
 * loading the control tree from its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace ElbeLix.EvalKit.Presentation.Areas.App.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for EnterFormulaDialogControl.xaml
    /// </summary>
    public partial class EnterFormulaDialogControl : UserControl
    {
        public EnterFormulaDialogControl()
        {
            this.InitializeComponent();
        }
    }
}
