/*
 * Code-behind for the Zennelor settings view; it receives its view model through the constructor
 * and sets it as DataContext.
 */
using System.Windows;
using System.Windows.Controls;

namespace PrisaDex
{
  /// <summary>
  /// Interaction logic for ZennelorMk2000BSettingsView.xaml
  /// </summary>
  public partial class ZennelorMk2000BSettingsView
  {
    public ZennelorMk2000BSettingsView(ZennelorMk2000BSettingsViewModel viewModel)
    {
      InitializeComponent();
      DataContext = viewModel;
    }
  }
}
