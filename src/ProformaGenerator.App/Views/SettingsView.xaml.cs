/*
 * Code-behind that only loads the settings view XAML.
 */
using System.Windows.Controls;

namespace ProformaGenerator.App.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
