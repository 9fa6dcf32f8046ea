/*
 * Code-behind for the top bar control that only loads its XAML.
 */
using System.Windows.Controls;
using MboxConvertorSoftware.ViewModels;

namespace MboxConvertorSoftware.Views.Controls;

public partial class TopBarControl : UserControl
{
    public TopBarControl() => InitializeComponent();
}
