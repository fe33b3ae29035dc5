/*
 * Code-behind that only loads the customer management XAML.
 */
using System.Windows.Controls;

namespace ProformaGenerator.App.Views;

public partial class CustomerManagementView : UserControl
{
    public CustomerManagementView()
    {
        InitializeComponent();
    }
}
