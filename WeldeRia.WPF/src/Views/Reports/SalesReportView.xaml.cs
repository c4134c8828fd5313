using System.Windows;
using System.Windows.Controls;
using WeldeRia.WPF.ViewModels.Reports;

namespace WeldeRia.WPF.Views.Reports;

/// <summary>
/// The Reportes section: the sales report of <see cref="SalesReportViewModel"/>.
/// </summary>
public partial class SalesReportView : UserControl
{
    public SalesReportView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Nothing else starts the report: it reads the users and its figures each time the view opens.
    /// </summary>
    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is SalesReportViewModel vm)
        {
            await vm.RefreshViewModelAsync();
        }
    }
}
