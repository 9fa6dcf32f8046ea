/*
 * Code-behind for the about page; it only loads its XAML content.
 */
using System.Windows.Controls;

namespace MboxToPDF.Views.Pages;

public partial class AboutPage : UserControl
{
    public AboutPage()
    {
        InitializeComponent();
    }
}
