/*
 * Copies a picture the user picks into the app's data folder as a 512×512 PNG, with the picture
 * scaled to fit and centred on white, and returns the path relative to that folder. Product
 * pictures get a new unique name on each save, while the business logo always goes to one fixed
 * name. GetAbsolutePath turns those relative paths back into full ones, and
 * ReconcileBusinessLogoPath moves an older logo file to the fixed name.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WeldeRia.WPF.Services;

public class ProductImageService
{
    private const int ImageSize = 512;

    public string SaveProductImage(
        string sourcePath,
        CancellationToken cancellationToken = default)
    {
        // The GUID in "N" format is 32 hex digits with no hyphens, so each call writes a new file
        // and never replaces an earlier product picture.
        var fileName = $"product_{Guid.NewGuid():N}.png";
        return SaveImageInternal(sourcePath, Path.Combine("Images", "Products"), fileName, cancellationToken);
    }

    public string SaveBusinessLogo(string sourcePath, CancellationToken cancellationToken = default)
    {
        // The logo keeps one file name, so each save replaces the previous logo, because the
        // stream is opened with FileMode.Create.
        return SaveImageInternal(sourcePath, BusinessLogoRelativeFolder, BusinessLogoFileName, cancellationToken);
    }

    private const string BusinessLogoFileName = "logo.png";

    private static readonly string BusinessLogoRelativeFolder = Path.Combine("Images", "Business");

    /// <summary>The one place every screen looks for the logo's file name.</summary>
    public static string BusinessLogoRelativePath => Path.Combine(BusinessLogoRelativeFolder, BusinessLogoFileName);

    /// <summary>Settles a settings row's logo to a file that exists, or null.
    /// Tries the fixed name first, and only falls back to a saved one if that
    /// is missing, moving the old file to the fixed name.</summary>
    public static string? ReconcileBusinessLogoPath(string? storedRelativePath)
    {
        var preferred = GetAbsolutePath(BusinessLogoRelativePath);
        if (File.Exists(preferred))
            return BusinessLogoRelativePath;

        var stored = GetAbsolutePath(storedRelativePath);
        if (stored is not null && File.Exists(stored))
        {
            try
            {
                // File.Move does not create the target folder, so the folder is created first.
                Directory.CreateDirectory(Path.GetDirectoryName(preferred)!);
                File.Move(stored, preferred, overwrite: true);
                return BusinessLogoRelativePath;
            }
            catch
            {
                // The copy the database knows about is there, which is what was asked.
                return storedRelativePath;
            }
        }

        // Reached when neither file exists, and also when the stored path is null or blank,
        // because GetAbsolutePath returns null for those.
        return null;
    }

    /// <summary>
    /// A null, blank or missing path does nothing. A rooted path is deleted as given, not under the
    /// data folder.
    /// </summary>
    public void DeleteImage(string? relativePath)
    {
        var absolutePath = GetAbsolutePath(relativePath);
        if (absolutePath is not null && File.Exists(absolutePath))
        {
            File.Delete(absolutePath);
        }
    }

    /// <summary>
    /// A relative path such as Images/Products/product_x.png is joined to the app data root.
    /// Absolute paths are returned unchanged.
    /// </summary>
    public static string? GetAbsolutePath(string? relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
            return null;

        if (Path.IsPathRooted(relativePath))
            return relativePath;

        return Path.Combine(Domain.AppIdentity.AppDataRoot, relativePath);
    }

    /// <summary>Shared by the product and the logo: both square, with the original
    /// letterboxed onto white.</summary>
    private static string SaveImageInternal(
        string sourcePath,
        string relativeFolder,
        string fileName,
        CancellationToken cancellationToken)
    {
        // Cancellation is checked only here, before any work. Once loading starts, the save runs
        // to the end.
        cancellationToken.ThrowIfCancellationRequested();

        var absoluteFolder = Path.Combine(Domain.AppIdentity.AppDataRoot, relativeFolder);
        Directory.CreateDirectory(absoluteFolder);

        var absolutePath = Path.Combine(absoluteFolder, fileName);
        // The source is read completely before the target file is opened.
        var source = LoadBitmapSource(sourcePath);
        var resizedSource = CreateLetterboxedImage(source, ImageSize, ImageSize);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(resizedSource));

        using var stream = new FileStream(
            absolutePath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None);
        encoder.Save(stream);

        // Returns the relative path, not the absolute one, and GetAbsolutePath later resolves it
        // against the data root.
        return Path.Combine(relativeFolder, fileName);
    }

    private static BitmapSource LoadBitmapSource(string sourcePath)
    {
        using var fileStream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read);

        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad makes EndInit decode the whole stream right away. Without it, the bitmap could
        // read the stream after the using block has closed it.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = fileStream;
        bitmap.EndInit();
        // Freezing makes the bitmap read-only, so it can be used from threads other than the one
        // that created it.
        bitmap.Freeze();

        return bitmap;
    }

    /// <summary>A picture is fit, not cropped.</summary>
    private static BitmapSource CreateLetterboxedImage(
        BitmapSource source,
        int targetWidth,
        int targetHeight)
    {
        // Scales by the smaller ratio so the whole picture fits. For example, 1024×768 gives
        // ratios 0.5 and 0.667, so it is drawn at 512×384 with offsetX 0 and offsetY 64. Smaller
        // pictures are scaled up: 256×128 becomes 512×256.
        var widthRatio = (double)targetWidth / source.PixelWidth;
        var heightRatio = (double)targetHeight / source.PixelHeight;
        var ratio = Math.Min(widthRatio, heightRatio);

        var drawWidth = source.PixelWidth * ratio;
        var drawHeight = source.PixelHeight * ratio;
        var offsetX = (targetWidth - drawWidth) / 2;
        var offsetY = (targetHeight - drawHeight) / 2;

        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            // The white square fills the bars left around the picture, which would otherwise be
            // transparent in the PNG.
            context.DrawRectangle(
                Brushes.White,
                null,
                new Rect(0, 0, targetWidth, targetHeight));

            context.DrawImage(source, new Rect(offsetX, offsetY, drawWidth, drawHeight));
        }

        // At 96 DPI one device-independent unit equals one pixel, so the 512-unit drawing fills
        // exactly 512 pixels.
        var rtb = new RenderTargetBitmap(
            targetWidth,
            targetHeight,
            96,
            96,
            PixelFormats.Pbgra32);

        rtb.Render(visual);
        rtb.Freeze();

        return rtb;
    }
}
