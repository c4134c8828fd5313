using System.Windows;
using Microsoft.Extensions.Hosting;

namespace WeldeRia.WPF;

/// <summary>The program's start: builds the host every screen takes its services from.</summary>
public partial class App : Application
{
    /// <summary>The host whose container every store, service and view model comes from.</summary>
    public static IHost AppHost { get; private set; } = null!;

    /// <summary>The program's entry point.</summary>
    [STAThread]
    public static void Main()
    {
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
