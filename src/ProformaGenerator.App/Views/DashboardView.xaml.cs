/*
 * Code-behind that only loads the dashboard XAML.
 */
using System.Windows.Controls;

namespace ProformaGenerator.App.Views;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
    }
}
