/*
 * Code-behind that only loads the placeholder view's XAML.
 */
using System.Windows.Controls;

namespace ProformaGenerator.App.Views;

public partial class PlaceholderView : UserControl
{
    public PlaceholderView()
    {
        InitializeComponent();
    }
}
