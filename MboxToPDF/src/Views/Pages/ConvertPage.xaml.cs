/*
 * Code-behind for the conversion page; it only loads its XAML content.
 */
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;
using MboxToPDF.ViewModels;

namespace MboxToPDF.Views.Pages;

public partial class ConvertPage : UserControl
{
    public ConvertPage()
    {
        InitializeComponent();
    }
}
