using System.Globalization;
using System.Net;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WeldeRia.WPF.ViewModels.Update;

/// <summary>
/// Holds whether the internet is being checked and whether it could not be found.
/// </summary>
public partial class CheckInternetViewModel : ObservableObject
{
    /// <summary>Whether no connection was found.</summary>
    [ObservableProperty]
    private bool noInternetWasFoundMessage;

    /// <summary><c>true</c> while the connection is being checked.</summary>
    [ObservableProperty]
    private bool checkingInternetConnection = true;

    /// <summary>
    /// Whether the internet can be reached: a request to a well-known site that gets any answer
    /// proves it.
    /// </summary>
    /// <remarks>
    /// An HTTP error answer still means a connection.
    /// </remarks>
    public static bool CheckForInternetConnection(int timeoutMs = 10000, string? url = null)
    {
        try
        {
            // The address is chosen by the installed culture, falling back to a page that answers
            // with an empty 204.
            url ??= CultureInfo.InstalledUICulture switch
            {
                { Name: var n } when n.StartsWith("fa") => "http://www.aparat.com",
                { Name: var n } when n.StartsWith("zh") => "http://www.baidu.com",
                _ => "http://www.gstatic.com/generate_204",
            };

            var request = (HttpWebRequest)WebRequest.Create(url);
            request.KeepAlive = false;
            request.Timeout = timeoutMs;
            // Any response at all, read and disposed at once, counts as a connection.
            using ((HttpWebResponse)request.GetResponse())
            {
                return true;
            }
        }
        catch (WebException e) when (e.Response != null)
        {
            // An error answer still came over a connection.
            return true;
        }
        catch
        {
            // Any other failure, timeout or no route, is read as no connection.
            return false;
        }
    }
}
