/*
 * Code-behind that only loads the product management XAML.
 */
using System.Windows.Controls;

namespace ProformaGenerator.App.Views;

public partial class ProductManagementView : UserControl
{
    public ProductManagementView()
    {
        InitializeComponent();
    }
}
