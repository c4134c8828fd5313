namespace WeldeRia.WPF.Services;

public partial class PdfExportService
{
}
