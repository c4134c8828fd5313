using System.IO;
using System.Windows;

namespace WeldeRia.WPF.Services;

/// <summary>
/// The clipboard for secrets. Marks the copy with the formats Windows reads on secrets - it stays
/// out of the clipboard history and is not sent to other devices through clipboard sync - which a
/// plain text copy cannot ask for.
/// </summary>
/// <remarks>
/// The format names are Windows' own.
/// </remarks>
public static class SecretClipboard
{
    /// <summary>
    /// All three markers travel in the same DataObject as the text, so they reach the clipboard in
    /// one set and apply to this copy.
    /// </summary>
    public static void Copy(string text)
    {
        var data = new DataObject();
        data.SetText(text);
        data.SetData("ExcludeClipboardContentFromMonitorProcessing", Dword(1));
        data.SetData("CanIncludeInClipboardHistory", Dword(0));
        data.SetData("CanUploadToCloudClipboard", Dword(0));
        // copy: true keeps the data on the clipboard after the app exits.
        Clipboard.SetDataObject(data, copy: true);
    }

    /// <summary>
    /// Each marker is a four-byte integer; BitConverter uses the machine's byte order.
    /// </summary>
    private static MemoryStream Dword(int value) => new(BitConverter.GetBytes(value));
}
