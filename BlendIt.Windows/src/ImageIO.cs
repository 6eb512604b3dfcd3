/*
 * Loads still images into Raster values, turns Rasters into frozen 8-bit bitmaps for display, and
 * saves them as quality-95 JPEG or Zip-compressed 16-bit TIFF. Size and Read both consult the EXIF
 * orientation tag, so the dimensions they return match the upright pixels. Save writes to a hidden
 * temporary file beside the output. It re-decodes that file through Verify and only then moves it
 * over the target.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BlendIt.Core;

namespace BlendIt.Windows;

public static class ImageIO
{
    /// <summary>
    /// Reads the frame size with default caching and reports it after orientation: tags 5 to 8 swap
    /// width and height, so a 6000 × 4000 frame tagged 6 is reported as 4000 × 6000, matching what
    /// Read produces.
    /// </summary>
    public static (int Width, int Height) Size(string path)
    {
        using FileStream stream = File.OpenRead(path);
        BitmapDecoder decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
        if (decoder.Frames.Count != 1)
            throw new IOException("A source must contain one still image.");
        BitmapFrame frame = decoder.Frames[0];
        return Orientation(frame) >= 5
            ? (frame.PixelHeight, frame.PixelWidth)
            : (frame.PixelWidth, frame.PixelHeight);
    }

    /// <summary>
    /// Returns the EXIF orientation value, or 1 (upright) when the frame has no such tag or the
    /// codec throws NotSupportedException on the query; TIFF keeps the tag in its root IFD, other
    /// formats under the APP1 block.
    /// </summary>
    private static int Orientation(BitmapFrame frame)
    {
        try
        {
            BitmapMetadata? metadata = frame.Metadata as BitmapMetadata;
            string query = metadata?.Format == "tiff" ? "/ifd/{ushort=274}" : "/app1/ifd/{ushort=274}";
            return metadata?.ContainsQuery(query) == true ? Convert.ToInt32(metadata.GetQuery(query)) : 1;
        }
        catch (NotSupportedException)
        {
            return 1;
        }
    }

    public static Raster Read(string path)
    {
        // Records the current step so the wrapped IOException tells the user whether opening or
        // decoding failed, along with the file name.
        string stage = "Opening image";
        try
        {
            using FileStream stream = File.OpenRead(path);
            BitmapDecoder decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            if (decoder.Frames.Count != 1)
                throw new IOException("A source must contain one still image.");
            BitmapFrame frame = decoder.Frames[0];
            BitmapSource source = frame;
            // Maps orientations 2 to 8 to the flip, rotation or transpose that makes the pixels
            // upright; 1 and unknown values leave the frame untouched.
            Transform? transform = Orientation(frame) switch
            {
                2 => new ScaleTransform(-1, 1),
                3 => new RotateTransform(180),
                4 => new ScaleTransform(1, -1),
                5 => new MatrixTransform(0, 1, 1, 0, 0, 0),
                6 => new RotateTransform(90),
                7 => new MatrixTransform(0, -1, -1, 0, 0, 0),
                8 => new RotateTransform(270),
                _ => null
            };
            stage = $"Decoding {frame.PixelWidth} × {frame.PixelHeight} {frame.Format}";
            if (transform is not null)
                source = new TransformedBitmap(frame, transform);
            // Formats of at most 32 bits per pixel hold no more than 8 bits per channel, except
            // these three deeper grey and 10-bit formats, so only the rest take the Rgb24 path;
            // everything else is widened to Rgb48 to keep its precision.
            if (source.Format.BitsPerPixel <= 32
                && source.Format != PixelFormats.Gray16
                && source.Format != PixelFormats.Gray32Float
                && source.Format != PixelFormats.Bgr101010)
            {
                BitmapSource source8 = source.Format == PixelFormats.Rgb24
                    ? source : new FormatConvertedBitmap(source, PixelFormats.Rgb24, null, 0);
                // Three bytes per pixel with a row stride of width × 3, so a 4000 × 3000 image
                // needs 36,000,000 bytes; an overflowing product throws and is reported through
                // the catch below.
                byte[] pixels = new byte[checked(source8.PixelWidth * source8.PixelHeight * 3)];
                source8.CopyPixels(pixels, source8.PixelWidth * 3, 0);
                return Raster.FromRgb24(source8.PixelWidth, source8.PixelHeight, pixels);
            }

            BitmapSource source16 = source.Format == PixelFormats.Rgb48
                ? source : new FormatConvertedBitmap(source, PixelFormats.Rgb48, null, 0);
            ushort[] native = new ushort[checked(source16.PixelWidth * source16.PixelHeight * 3)];
            // The buffer counts 16-bit samples, but CopyPixels takes the stride in bytes, hence
            // six bytes per Rgb48 pixel.
            source16.CopyPixels(native, source16.PixelWidth * 6, 0);
            return new Raster(source16.PixelWidth, source16.PixelHeight, native);
        }
        catch (Exception error)
        {
            throw new IOException($"{stage}: {Path.GetFileName(path)}\n{error.Message}", error);
        }
    }

    public static BitmapSource Display(Raster raster)
    {
        BitmapSource bitmap = BitmapSource.Create(
            raster.Width, raster.Height, 96, 96, PixelFormats.Rgb24, null,
            raster.ToRgb24Bytes(), raster.Width * 3);
        // Freezing makes the bitmap read-only and usable from threads other than the one that
        // created it.
        bitmap.Freeze();
        return bitmap;
    }

    public static void Save(Raster raster, string output, bool jpeg, Action<string>? progress = null)
    {
        // JPEG has no 16-bit Rgb48 type.  Quantise to 8-bit for display JPEGs
        // only; the TIFF keeps the full 16-bit data.
        progress?.Invoke(jpeg ? "Encoding JPEG…" : "Encoding 16-bit TIFF…");
        // JPEG reuses the display conversion; TIFF wraps the raster's 16-bit samples directly with
        // a six-byte-per-pixel stride.
        BitmapSource source = jpeg
            ? Display(raster) : BitmapSource.Create(raster.Width, raster.Height, 96, 96,
                PixelFormats.Rgb48, null, raster.Pixels, raster.Width * 6);
        BitmapMetadata metadata = new(jpeg ? "jpg" : "tiff");
        if (!jpeg)
        {
            // Pixels were already turned upright on read, so the TIFF is marked orientation 1 to
            // stop viewers rotating it again; tag 305 names the writing software.
            metadata.SetQuery("/ifd/{ushort=274}", (ushort)1);
            metadata.SetQuery("/ifd/{ushort=305}", "BlendIt Windows 0.1.9.4");
        }
        ReadOnlyCollection<ColorContext> profile =
            new([new ColorContext(PixelFormats.Bgra32)]);
        BitmapEncoder encoder = jpeg
            ? new JpegBitmapEncoder { QualityLevel = 95 }
            : new TiffBitmapEncoder { Compression = TiffCompressOption.Zip };
        encoder.Frames.Add(BitmapFrame.Create(source, null, metadata, profile));

        // The temporary file sits in the output's directory so the final move stays on one volume,
        // and the GUID name with CreateNew means an existing file is never opened or overwritten.
        string temporary = Path.Combine(Path.GetDirectoryName(output)!,
            $".BlendIt-{Guid.NewGuid()}{(jpeg ? ".jpg" : ".tif")}");
        try
        {
            progress?.Invoke($"Writing {Path.GetFileName(output)}…");
            using (FileStream stream = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                encoder.Save(stream);
                // Flush(true) also flushes the operating system's buffers to disk before the file
                // is reopened for verification.
                stream.Flush(true);
            }
            progress?.Invoke("Verifying the saved image…");
            Verify(temporary, raster.Width, raster.Height, jpeg ? 24 : 48);
            // The target is replaced only after verification passes; an existing output is
            // overwritten.
            File.Move(temporary, output, true);
            progress?.Invoke("File saved.");
        }
        finally
        {
            // After a successful move the temporary file no longer exists; after any failure it is
            // removed here.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Re-decodes a saved file and throws IOException unless it has one frame with the expected
    /// size and bits per pixel (24 for JPEG, 48 for TIFF) and an embedded colour profile.
    /// </summary>
    public static void Verify(string path, int width, int height, int bits)
    {
        using FileStream stream = File.OpenRead(path);
        BitmapDecoder decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        BitmapFrame frame = decoder.Frames[0];
        if (decoder.Frames.Count != 1 || frame.PixelWidth != width || frame.PixelHeight != height || frame.Format.BitsPerPixel != bits)
            throw new IOException("The saved file has unexpected dimensions or bit depth.");

        // One row is width × bits / 8 bytes, e.g. 4000 × 48 / 8 = 24,000; copying the first and
        // last rows forces the decoder to read pixel data from both ends of the image.
        byte[] row = new byte[checked(width * bits) / 8];
        frame.CopyPixels(new Int32Rect(0, 0, width, 1), row, row.Length, 0);
        frame.CopyPixels(new Int32Rect(0, height - 1, width, 1), row, row.Length, 0);
        if (frame.ColorContexts is null || frame.ColorContexts.Count <= 0)
            throw new IOException("The output color profile was not embedded.");
    }
}
