using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;

namespace PdfSigner.Services;

/// <summary>
/// Renders a signature stamp as a PNG: the signer's name, a "Digitally signed by" line with the
/// date, and an optional faded logo.
/// </summary>
public static class ImageService
{
    /// <summary>
    /// Determines which layout variant to use based on aspect ratio.
    /// Returns "landscape", "compact", or "portrait".
    /// </summary>
    public static string DetermineVariant(int width, int height)
    {
        // For example, 350x100 gives 3.5 (landscape), 200x200 gives 1.0 (compact) and 100x200
        // gives 0.5 (portrait). A ratio of exactly 2.0 is compact.
        float aspectRatio = (float)width / height;

        // Landscape variant for wide images (aspect ratio > 2.0)
        if (aspectRatio > 2.0f)
        {
            return "landscape";
        }
        // Compact variant for square-ish images (0.8 <= aspect ratio <= 2.0)
        else if (aspectRatio >= 0.8f)
        {
            return "compact";
        }
        // Portrait variant for tall images (aspect ratio < 0.8)
        else
        {
            return "portrait";
        }
    }

    /// <summary>
    /// Generates a signature image with text, logo, and date.
    /// </summary>
    /// <param name="signatureName">Name of signatory</param>
    /// <param name="date">Date of signing</param>
    /// <param name="logoPath">Path to logo image</param>
    /// <param name="width">Output width in pixels</param>
    /// <param name="height">Output height in pixels</param>
    /// <param name="outputPath">Output file path (if null, returns temporary path)</param>
    /// <returns>Path to generated image file</returns>
    public static string GenerateSignatureImage(string signatureName, string date, string logoPath,
        int width = 350, int height = 100, string outputPath = null)
        {
        // Validate dimensions
        if (width < 50) width = 50;
        // Clamped before the variant is chosen, so the ratio never divides by zero here.
        if (height < 30) height = 30;

        // Create output path if needed
        outputPath ??= Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.png");

        // Create high-resolution image for better quality
        // We'll create at 3x resolution and downscale for better anti-aliasing
        int scale = 3;
        // Drawn at 3x and shrunk for smoother edges. The default 350x100 becomes 1050x300, and all
        // margins and font sizes in the layouts are in these pixels.
        int highResWidth = width * scale;
        int highResHeight = height * scale;

        using var highResBitmap = new Bitmap(highResWidth, highResHeight);
        using var highResGraphics = Graphics.FromImage(highResBitmap);

        // Set high-quality rendering options
        highResGraphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        highResGraphics.SmoothingMode = SmoothingMode.HighQuality;
        highResGraphics.Clear(Color.White);

        // Load and prepare logo
        using var logoBitmap = LoadLogoWithOpacity(logoPath);

        // Set text color and brush
        Brush textBrush = Brushes.Black;

        // Determine layout variant based on dimensions
        string variant = DetermineVariant(width, height);


        // The requested size picks the variant; the 3x canvas has the same ratio.
        switch (variant)
        {
            case "landscape":
                DrawLandscapeLayout(highResGraphics, logoBitmap, signatureName, date, textBrush, highResWidth, highResHeight);
                break;
            case "compact":
                DrawCompactLayout(highResGraphics, logoBitmap, signatureName, date, textBrush, highResWidth, highResHeight);
                break;
            case "portrait":
                DrawPortraitLayout(highResGraphics, logoBitmap, signatureName, date, textBrush, highResWidth, highResHeight);
                break;
        }

        // Create final bitmap at requested size
        using var finalBitmap = new Bitmap(width, height);
        using var finalGraphics = Graphics.FromImage(finalBitmap);

        // Set high-quality downscaling
        finalGraphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        // Bicubic 3:1 downscale of the white canvas, which covers the whole final bitmap.
        finalGraphics.DrawImage(highResBitmap, 0, 0, width, height);

        // Save as lossless PNG
        finalBitmap.Save(outputPath, ImageFormat.Png);

        return outputPath;
    }

    private static Bitmap LoadLogoWithOpacity(string logoPath)
    {
        if (string.IsNullOrEmpty(logoPath) || !File.Exists(logoPath))
        {
            return null;
        }

        try
        {
            // The image is copied into a new Bitmap so the file-backed original can be disposed.
            // The copy belongs to the caller.
            using var originalImage = Image.FromFile(logoPath);
            var logoWithOpacity = new Bitmap(originalImage.Width, originalImage.Height);

            using var tempGraphics = Graphics.FromImage(logoWithOpacity);
            var colorMatrix = new ColorMatrix();
            // Matrix33 scales alpha, so an opaque pixel (255) comes out at about 77.
            colorMatrix.Matrix33 = 0.3f; // 30% opacity

            using var imageAttributes = new ImageAttributes();
            imageAttributes.SetColorMatrix(colorMatrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);

            tempGraphics.DrawImage(
                originalImage,
                new Rectangle(0, 0, originalImage.Width, originalImage.Height),
                0, 0, originalImage.Width, originalImage.Height,
                GraphicsUnit.Pixel, imageAttributes);

            return logoWithOpacity;
        }
        catch
        {
            // If logo loading fails, continue without logo
            return null;
        }
    }

    /// <summary>
    /// Draws landscape layout: logo in center, two columns with date next to name.
    /// </summary>
    private static void DrawLandscapeLayout(Graphics graphics, Bitmap logoBitmap,
        string signatureName, string date, Brush textBrush, int width, int height)
    {
        // Draw logo first (background)
        // Make logo smaller (by factor of 3)
        if (logoBitmap != null)
        {
            // Sized from the logo's own pixels, not the canvas: a 1500x600 logo draws at 500x200,
            // centered. Anything larger than the canvas is cut off.
            int logoWidth = logoBitmap.Width / 3;
            int logoHeight = logoBitmap.Height / 3;

            // Center the logo
            int logoX = (width - logoWidth) / 2;
            int logoY = (height - logoHeight) / 2;

            graphics.DrawImage(logoBitmap, logoX, logoY, logoWidth, logoHeight);
        }

        // Add margins
        int margin = 10;
        // On a 1050-wide canvas this is 525 - 20 = 505.
        int columnWidth = (width / 2) - (margin * 2); // Half width minus margins

        // Left column with signature name (large font)
        var leftFontSize = AutoScaleFont(graphics, signatureName, columnWidth, height,
            startSize: 90, minSize: 20);
        using var leftFont = new Font("Arial", leftFontSize, FontStyle.Regular);

        var leftRect = new RectangleF(margin, 0, columnWidth, height);
        graphics.DrawString(signatureName, leftFont, textBrush, leftRect);

        // Right column with date and "Digitally signed by"
        var rightText = $"Digitally signed by\n{signatureName}\nDate: {date}";
        // Sized so all three lines fit the full height, though they are then drawn in two boxes.
        var rightFontSize = AutoScaleFont(graphics, rightText, width / 2 - (margin * 2), height,
            startSize: 40, minSize: 14);
        using var rightFont = new Font("Arial", rightFontSize, FontStyle.Regular);

        // With a 505 column this is 535, so the right column ends at 1040.
        int rightX = margin + columnWidth + 20; // Start after left column with gap

        // Right column: "Digitally signed by" + signatureName on top, date below
        var topRightRect = new RectangleF(rightX, 0, width / 2 - (margin * 2), height * 0.6f);
        graphics.DrawString("Digitally signed by\n" + signatureName, rightFont, textBrush, topRightRect);

        // A 60/40 split: a height of 300 gives 180 for the name lines and 120 for the date.
        var bottomRightRect = new RectangleF(rightX, (int)(height * 0.6f), width / 2 - (margin * 2), height * 0.4f);
        graphics.DrawString($"Date: {date}", rightFont, textBrush, bottomRightRect);
    }

    /// <summary>
    /// Draws compact layout: logo in center, signature name above, date and "Digitally signed by" below.
    /// </summary>
    private static void DrawCompactLayout(Graphics graphics, Bitmap logoBitmap,
        string signatureName, string date, Brush textBrush, int width, int height)
    {
        // Draw logo first (background, centered)
        if (logoBitmap != null)
        {
            // The height is fixed at half the shorter side and the width follows the aspect. On a
            // 600x600 canvas, a 2:1 logo draws at 600x300.
            int maxLogoSize = Math.Min(width, height) / 2;
            float aspectRatio = (float)logoBitmap.Width / logoBitmap.Height;

            int logoWidth = (int)(maxLogoSize * aspectRatio);
            int logoHeight = maxLogoSize;

            int logoX = (width - logoWidth) / 2;
            int logoY = (height - logoHeight) / 2;

            graphics.DrawImage(logoBitmap, logoX, logoY, logoWidth, logoHeight);
        }

        // Add margins
        int margin = 15;

        // Top portion for signature name (larger font)
        int topHeight = (int)(height * 0.55f);
        int bottomHeight = height - topHeight;

        // Center text alignment
        using var centerFormat = new StringFormat
        {
            Alignment = StringAlignment.Center
        };

        // Large font for signature name at top
        var topFontSize = AutoScaleFont(graphics, signatureName, width - margin * 2, topHeight,
            startSize: 100, minSize: 20, FontStyle.Bold);
        using var topFont = new Font("Arial", topFontSize, FontStyle.Bold);

        var topRect = new RectangleF(margin, margin, width - margin * 2, topHeight - margin);
        graphics.DrawString(signatureName, topFont, textBrush, topRect, centerFormat);

        // Smaller font for date and signed by at bottom
        var bottomText = $"Digitally signed by {signatureName}\nDate: {date}";
        var bottomFontSize = AutoScaleFont(graphics, bottomText, width - margin * 2, bottomHeight,
            startSize: 30, minSize: 12);
        using var bottomFont = new Font("Arial", bottomFontSize, FontStyle.Regular);

        var bottomRect = new RectangleF(margin, topHeight, width - margin * 2, bottomHeight);
        graphics.DrawString(bottomText, bottomFont, textBrush, bottomRect, centerFormat);
    }

    /// <summary>
    /// Draws portrait layout: logo in center, signature name above, date and "Digitally signed by" below.
    /// </summary>
    private static void DrawPortraitLayout(Graphics graphics, Bitmap logoBitmap,
        string signatureName, string date, Brush textBrush, int width, int height)
    {
        // Add margins
        int margin = 15;
        // Three equal bands for name, logo and text. For example, 150x300 scaled to 450x900 gives
        // bands of 300.
        int topHeight = height / 3;

        // Center text alignment
        using var centerFormat = new StringFormat
        {
            Alignment = StringAlignment.Center
        };

        // Top: Signature name (large font)
        var topFontSize = AutoScaleFont(graphics, signatureName, width - margin * 2, topHeight,
            startSize: 80, minSize: 16, FontStyle.Bold);
        using var topFont = new Font("Arial", topFontSize, FontStyle.Bold);

        var topRect = new RectangleF(margin, margin, width - margin * 2, topHeight);
        graphics.DrawString(signatureName, topFont, textBrush, topRect, centerFormat);

        // Middle: Logo
        if (logoBitmap != null)
        {
            int maxLogoWidth = width - margin * 4;
            int maxLogoHeight = topHeight - margin * 2;
            float aspectRatio = (float)logoBitmap.Width / logoBitmap.Height;

            int logoWidth, logoHeight;
            // A wide logo is capped by width and its height derived; otherwise it is capped by
            // height. Either way it is no larger than half its own pixel size.
            if (aspectRatio > 1)
            {
                logoWidth = Math.Min(maxLogoWidth, logoBitmap.Width / 2);
                logoHeight = (int)(logoWidth / aspectRatio);
            }
            else
            {
                logoHeight = Math.Min(maxLogoHeight, logoBitmap.Height / 2);
                logoWidth = (int)(logoHeight * aspectRatio);
            }

            int logoX = (width - logoWidth) / 2;
            // Centered inside the middle band.
            int logoY = topHeight + (topHeight - logoHeight) / 2; // Center in middle section

            graphics.DrawImage(logoBitmap, logoX, logoY, logoWidth, logoHeight);
        }

        // Bottom: Date and "Digitally signed by"
        var bottomText = $"Digitally signed by\n{signatureName}\nDate: {date}";
        var bottomFontSize = AutoScaleFont(graphics, bottomText, width - margin * 2, topHeight,
            startSize: 30, minSize: 10);
        using var bottomFont = new Font("Arial", bottomFontSize, FontStyle.Regular);

        var bottomRect = new RectangleF(margin, topHeight * 2, width - margin * 2, topHeight);
        graphics.DrawString(bottomText, bottomFont, textBrush, bottomRect, centerFormat);
    }

    /// <summary>
    /// Finds a font size that fits the text into the available space.
    /// </summary>
    private static int AutoScaleFont(Graphics graphics, string text, float maxWidth, float maxHeight,
        int startSize, int minSize, FontStyle style = FontStyle.Regular)
    {
        // Steps down by 2 until the text, wrapped at maxWidth, fits maxHeight. All callers pass
        // even sizes, so the result never falls below minSize. At minSize the text may still
        // overflow.
        int fontSize = startSize;

        while (fontSize > minSize)
        {
            using var testFont = new Font("Arial", fontSize, style);
            var size = graphics.MeasureString(text, testFont, (int)maxWidth);

            if (size.Height <= maxHeight)
            {
                break;
            }

            fontSize -= 2;
        }

        return fontSize;
    }
}
