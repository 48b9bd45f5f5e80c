/*
 * Records an element as a looping animated GIF. RecordAsync runs the caller's beforeFrame hook,
 * lets layout and rendering settle, and snapshots the element scaled to at most maxWidth, pacing
 * frames by elapsed time on the UI thread. Encode then runs on a worker thread, reducing each
 * frame to 256 colours with the WPF GIF encoder. AddAnimationExtensions rewrites those bytes so
 * each frame gets the set delay and the file gets a loop block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace MajesticRules.UI;

/// <summary>
/// Records the production visual tree on the UI thread. The GIF encoder runs
/// after the frames are captured so its work cannot change a motion sample.
/// </summary>
public static class MotionCapture
{
    public static async Task RecordAsync(
        FrameworkElement target,
        string absolutePath,
        Func<int, Task> beforeFrame,
        int frameCount = 64,
        int frameDelayMs = 60,
        int maxWidth = 800)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(beforeFrame);
        ArgumentException.ThrowIfNullOrWhiteSpace(absolutePath);
        // GIF delays are whole hundredths of a second, so 10 ms maps to 1 and 60 ms to 6.
        ArgumentOutOfRangeException.ThrowIfLessThan(frameCount, 2);
        ArgumentOutOfRangeException.ThrowIfLessThan(frameDelayMs, 10);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(frameDelayMs, 60);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxWidth, 1);
        if (!Path.IsPathFullyQualified(absolutePath))
        {
            throw new ArgumentException(
                "The GIF output path must be absolute.",
                nameof(absolutePath));
        }

        target.Dispatcher.VerifyAccess();
        // A synchronous layout pass makes ActualWidth and ActualHeight current before they are
        // checked.
        target.UpdateLayout();
        if (!target.IsLoaded || !target.IsVisible ||
            target.ActualWidth <= 0 || target.ActualHeight <= 0)
        {
            throw new InvalidOperationException(
                "The target must be loaded, visible, and arranged before recording.");
        }

        // The element is only ever shrunk. A 1000×600 element with maxWidth 800 gives scale 0.8
        // and an 800×480 GIF.
        double scale = Math.Min(1, maxWidth / target.ActualWidth);
        int width = Math.Max(1, (int)Math.Round(target.ActualWidth * scale));
        int height = Math.Max(1, (int)Math.Round(target.ActualHeight * scale));
        var frames = new List<BitmapSource>(frameCount);

        for (int index = 0; index < frameCount; index++)
        {
            // The clock starts before the hook, so the hook's run time counts toward the interval.
            long started = Stopwatch.GetTimestamp();
            await beforeFrame(index);
            await target.Dispatcher.InvokeAsync(
                target.UpdateLayout,
                DispatcherPriority.Render);
            // ContextIdle ranks below Render, so this empty callback runs after the render work
            // queued before it.
            await target.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ContextIdle);
            frames.Add(Capture(target, width, height));

            // Waits only for what is left of the interval, and never after the last frame.
            double remaining = frameDelayMs -
                Stopwatch.GetElapsedTime(started).TotalMilliseconds;
            if (index < frameCount - 1 && remaining > 0)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(
                    Math.Min(60, remaining)));
            }
        }

        // Math.Round rounds halves to even, so 25 ms gives 2; the floor is 1.
        ushort delay = (ushort)Math.Max(
            1,
            (int)Math.Round(frameDelayMs / 10d));
        await Task.Run(() => Encode(frames, absolutePath, delay));
    }

    private static BitmapSource Capture(
        FrameworkElement target,
        int width,
        int height)
    {
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            // An opaque fill goes first, so any transparent areas come out on a fixed solid
            // colour.
            context.DrawRectangle(
                new SolidColorBrush(Color.FromRgb(0x0d, 0x0d, 0x11)),
                null,
                new Rect(0, 0, width, height));
            // An absolute viewbox over the actual size, stretched to the output rectangle, scales
            // the live visual without re-layout.
            var brush = new VisualBrush(target)
            {
                Stretch = Stretch.Fill,
                ViewboxUnits = BrushMappingMode.Absolute,
                Viewbox = new Rect(0, 0, target.ActualWidth, target.ActualHeight),
                AlignmentX = AlignmentX.Left,
                AlignmentY = AlignmentY.Top
            };
            context.DrawRectangle(brush, null, new Rect(0, 0, width, height));
        }

        // At 96 DPI one pixel equals one device-independent unit, so width and height are the
        // pixel size.
        var bitmap = new RenderTargetBitmap(
            width,
            height,
            96,
            96,
            PixelFormats.Pbgra32);
        bitmap.Render(visual);
        // Freezing lets the encoding thread read the bitmap.
        bitmap.Freeze();
        return bitmap;
    }

    private static void Encode(
        IReadOnlyList<BitmapSource> sources,
        string path,
        ushort delay)
    {
        var encoder = new GifBitmapEncoder();
        for (int i = 0; i < sources.Count; i++)
        {
            // Each frame gets its own 256-colour palette built from its pixels.
            var palette = new BitmapPalette(sources[i], 256);
            var indexed = new FormatConvertedBitmap(
                sources[i],
                PixelFormats.Indexed8,
                palette,
                0);
            var metadata = new BitmapMetadata("gif");
            metadata.SetQuery("/grctlext/Delay", delay);
            metadata.SetQuery("/grctlext/Disposal", (byte)2);
            if (i == 0)
            {
                metadata.SetQuery(
                    "/appext/application",
                    Encoding.ASCII.GetBytes("NETSCAPE2.0"));
                metadata.SetQuery(
                    "/appext/data",
                    new byte[] { 3, 1, 0, 0, 0 });
            }

            encoder.Frames.Add(BitmapFrame.Create(indexed, null, metadata, null));
        }

        using var stream = new MemoryStream();
        encoder.Save(stream);
        byte[] gif = AddAnimationExtensions(stream.ToArray(), delay, sources.Count);
        // GetDirectoryName is non-null here because the path was checked as fully qualified.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, gif);
    }

    private static byte[] AddAnimationExtensions(
        byte[] gif,
        ushort delay,
        int expectedFrames)
    {
        if (gif.Length < 13 || !gif.AsSpan(0, 3).SequenceEqual("GIF"u8))
        {
            throw new InvalidDataException(
                "The Windows GIF encoder returned an invalid image.");
        }

        // The 6-byte header and 7-byte screen descriptor put any global table at 13. Flag 0x80 of
        // byte 10 marks it, with size 3×2^(N+1), so N=7 gives 768 bytes.
        int globalTable = (gif[10] & 0x80) == 0 ? 0 : 3 * (1 << ((gif[10] & 7) + 1));
        int position = 13 + globalTable;
        if (position > gif.Length)
        {
            throw new InvalidDataException("The GIF color table is truncated.");
        }

        // Room for 8 bytes of graphic control per frame plus the 19-byte loop block.
        using var output = new MemoryStream(gif.Length + expectedFrames * 8 + 19);
        // Extension blocks need the 89a version.
        output.Write("GIF89a"u8);
        output.Write(gif, 6, position - 6);
        // NETSCAPE2.0 loop block: sub-block 1 carries loop count 0, meaning repeat forever.
        output.Write(new byte[] { 0x21, 0xff, 0x0b });
        output.Write("NETSCAPE2.0"u8);
        output.Write(new byte[] { 3, 1, 0, 0, 0 });

        int copiedFrames = 0;
        while (position < gif.Length)
        {
            int blockStart = position;
            byte introducer = gif[position++];
            if (introducer == 0x3b)
            {
                output.WriteByte(introducer);
                // A frame count that differs from the captured frames is an error rather than a
                // shorter animation.
                if (copiedFrames != expectedFrames)
                {
                    throw new InvalidDataException(
                        $"The GIF encoder returned {copiedFrames} frames; expected {expectedFrames}.");
                }

                return output.ToArray();
            }

            if (introducer == 0x21)
            {
                if (position >= gif.Length)
                {
                    throw new InvalidDataException("The GIF extension is truncated.");
                }

                byte label = gif[position++];
                // Spots the encoder's own loop block so it is dropped, leaving only the one
                // written above.
                bool windowsDelay = label == 0xff && position + 12 <= gif.Length &&
                    gif[position] == 11 &&
                    gif.AsSpan(position + 1, 11).SequenceEqual("NETSCAPE2.0"u8);
                position = SkipSubBlocks(gif, position);
                if (label == 0xf9 || windowsDelay)
                {
                    continue; // Replaced by the extensions written here.
                }

                output.Write(gif, blockStart, position - blockStart);
                continue;
            }

            // An image descriptor needs 9 bytes after 0x2c, plus at least one more.
            if (introducer != 0x2c || position + 9 >= gif.Length)
            {
                throw new InvalidDataException("The GIF contains an invalid image block.");
            }

            byte image = gif[position + 8];
            position += 9; // left, top, width, height, packed fields
            if ((image & 0x80) != 0)
            {
                position += 3 * (1 << ((image & 7) + 1));
            }

            if (position >= gif.Length)
            {
                throw new InvalidDataException("The GIF frame color table is truncated.");
            }

            position++; // LZW minimum code size
            position = SkipSubBlocks(gif, position);
            // Graphic control extension before each image: packed 0x08 means disposal 2, then the
            // little-endian delay and no transparency.
            output.Write(new byte[]
            {
                0x21, 0xf9, 0x04, 0x08,
                (byte)delay, (byte)(delay >> 8),
                0x00, 0x00
            });
            output.Write(gif, blockStart, position - blockStart);
            copiedFrames++;
        }

        throw new InvalidDataException("The GIF is missing its trailer.");
    }

    /// <summary>
    /// Sub-blocks are length-prefixed and end at a zero length. Returns the position after that
    /// zero and throws on overrun.
    /// </summary>
    private static int SkipSubBlocks(byte[] gif, int position)
    {
        while (position < gif.Length)
        {
            byte length = gif[position++];
            if (length == 0)
            {
                return position;
            }

            position += length;
            if (position > gif.Length)
            {
                break;
            }
        }

        throw new InvalidDataException("The GIF image data is truncated.");
    }
}
