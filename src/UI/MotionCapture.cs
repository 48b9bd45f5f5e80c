/*
 * Records a FrameworkElement as a looped animated GIF. RecordAsync runs on the element's
 * dispatcher thread. For each frame it awaits the caller's beforeFrame callback, lets layout and
 * rendering settle, captures a scaled bitmap over a dark fill, and waits out the rest of the frame
 * interval. The frozen bitmaps are then encoded on a worker thread by Encode.
 * AddAnimationExtensions then rewrites the Windows GIF encoder's output so that every frame
 * carries the requested delay and the file holds a single loop block.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace MajesticRules.UI;

/// <summary>Records UI motion as a looped GIF.</summary>
public static class MotionCapture
{
    /// <param name="target">Rendered once per frame over a dark background.</param>
    /// <param name="beforeFrame">Dispatcher work that advances state and waits for each visual change.</param>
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
        // At least two frames are required, and the delay is limited to 10 through 60 ms per
        // frame.
        ArgumentOutOfRangeException.ThrowIfLessThan(frameCount, 2);
        ArgumentOutOfRangeException.ThrowIfLessThan(frameDelayMs, 10);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(frameDelayMs, 60);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxWidth, 1);
        if (!Path.IsPathFullyQualified(absolutePath))
        {
            throw new ArgumentException("The GIF output path must be absolute.", nameof(absolutePath));
        }

        // Must run on the target's UI thread; the layout pass makes ActualWidth and ActualHeight
        // reflect pending changes before they are checked.
        target.Dispatcher.VerifyAccess();
        target.UpdateLayout();
        if (!target.IsLoaded || !target.IsVisible || target.ActualWidth <= 0 || target.ActualHeight <= 0)
        {
            throw new InvalidOperationException("The target must be loaded, visible, and arranged before recording.");
        }

        // The scale only shrinks: a 1000-wide target with maxWidth 800 gets 0.8, so a 1000 x 500
        // element becomes 800 x 400, while a 600-wide target keeps scale 1.
        var scale = Math.Min(1, maxWidth / target.ActualWidth);
        // Math.Max keeps each side at least one pixel when rounding a very thin scaled element
        // would give 0.
        var width = Math.Max(1, (int)Math.Round(target.ActualWidth * scale));
        var height = Math.Max(1, (int)Math.Round(target.ActualHeight * scale));
        var frames = new List<BitmapSource>(frameCount);
        for (var index = 0; index < frameCount; index++)
        {
            var started = Stopwatch.GetTimestamp();
            await beforeFrame(index);
            // Queues a layout pass at Render priority, then awaits an empty item at the lower
            // ContextIdle priority, so higher-priority work left by beforeFrame has run before the
            // capture.
            await target.Dispatcher.InvokeAsync(target.UpdateLayout, DispatcherPriority.Render);
            await target.Dispatcher.InvokeAsync(static () => { }, DispatcherPriority.ContextIdle);
            frames.Add(Capture(target, width, height));
            // Time spent in the callback and capture counts toward the interval: with a 60 ms
            // delay and 45 ms spent, it waits 15 ms. There is no wait after the last frame or
            // after an overrun.
            var remaining = frameDelayMs - Stopwatch.GetElapsedTime(started).TotalMilliseconds;
            if (index < frameCount - 1 && remaining > 0)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(Math.Min(60, remaining)));
            }
        }

        // GIF delays are in hundredths of a second, so 60 ms becomes 6 and 10 ms becomes 1.
        var delay = (ushort)Math.Max(1, (int)Math.Round(frameDelayMs / 10.0));
        // Frames were frozen in Capture, which lets the worker thread read them.
        await Task.Run(() => Encode(frames, absolutePath, delay));
    }

    /// <summary>
    /// Paints a dark fill, then the target through a VisualBrush whose viewbox spans its whole
    /// actual size, stretched to width x height; scaling happens here and transparent areas show
    /// the fill.
    /// </summary>
    private static BitmapSource Capture(FrameworkElement target, int width, int height)
    {
        var drawing = new DrawingVisual();
        using (var context = drawing.RenderOpen())
        {
            context.DrawRectangle(
                new SolidColorBrush(Color.FromRgb(13, 13, 17)),
                null,
                new Rect(0, 0, width, height));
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

        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(drawing);
        bitmap.Freeze();
        return bitmap;
    }

    private static void Encode(IReadOnlyList<BitmapSource> sources, string path, ushort delay)
    {
        var encoder = new GifBitmapEncoder();
        for (var index = 0; index < sources.Count; index++)
        {
            // Each frame gets its own 256-color palette built from its own pixels before
            // conversion to Indexed8.
            var palette = new BitmapPalette(sources[index], 256);
            var indexed = new FormatConvertedBitmap(sources[index], PixelFormats.Indexed8, palette, 0);
            var metadata = new BitmapMetadata("gif");
            metadata.SetQuery("/grctlext/Delay", delay);
            metadata.SetQuery("/grctlext/Disposal", (byte)2);
            if (index == 0)
            {
                metadata.SetQuery("/appext/application", Encoding.ASCII.GetBytes("NETSCAPE2.0"));
                metadata.SetQuery("/appext/data", new byte[] { 3, 1, 0, 0, 0 });
            }

            encoder.Frames.Add(BitmapFrame.Create(indexed, null, metadata, null));
        }

        using var memory = new MemoryStream();
        encoder.Save(memory);
        var gif = AddAnimationExtensions(memory.ToArray(), delay, sources.Count);
        // Creates any missing folders, then WriteAllBytes replaces an existing file.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, gif);
    }

    /// <summary>
    /// Rebuilds the GIF: it forces the GIF89a signature, keeps the screen descriptor and global
    /// color table, and inserts one NETSCAPE2.0 loop block. Existing graphic control (0xf9) and
    /// loop blocks are dropped, a new control block with the delay goes before each image, and
    /// other extensions are copied unchanged. It throws on truncated data or a frame count other
    /// than expectedFrames.
    /// </summary>
    private static byte[] AddAnimationExtensions(byte[] gif, ushort delay, int expectedFrames)
    {
        if (gif.Length < 13 || !gif.AsSpan(0, 3).SequenceEqual("GIF"u8))
        {
            throw new InvalidDataException("The Windows GIF encoder returned an invalid image.");
        }

        // Byte 10 is the screen descriptor's packed field: the top bit flags a global color table
        // of 2^(n+1) RGB entries, so low bits 7 give 256 entries, or 768 bytes.
        var colorTableSize = (gif[10] & 0x80) == 0 ? 0 : 3 * (1 << ((gif[10] & 0x07) + 1));
        var position = 13 + colorTableSize;
        if (position > gif.Length)
        {
            throw new InvalidDataException("The GIF color table is truncated.");
        }

        // Capacity covers the 8 bytes added per frame plus the 19-byte loop block (3 header bytes,
        // an 11-byte identifier and 5 data bytes).
        using var animated = new MemoryStream(gif.Length + expectedFrames * 8 + 19);
        animated.Write("GIF89a"u8);
        // Copies everything after the 6-byte signature up to the image data: the screen descriptor
        // and any global color table.
        animated.Write(gif, 6, position - 6);
        animated.Write(stackalloc byte[] { 0x21, 0xff, 0x0b });
        animated.Write("NETSCAPE2.0"u8);
        animated.Write(stackalloc byte[] { 3, 1, 0, 0, 0 });

        var frames = 0;
        while (position < gif.Length)
        {
            var start = position;
            var marker = gif[position++];
            if (marker == 0x3b)
            {
                animated.WriteByte(marker);
                if (frames != expectedFrames)
                {
                    throw new InvalidDataException(
                        $"The GIF encoder returned {frames} frames; expected {expectedFrames}.");
                }

                return animated.ToArray();
            }

            if (marker == 0x21)
            {
                if (position >= gif.Length)
                {
                    throw new InvalidDataException("The GIF extension is truncated.");
                }

                var label = gif[position++];
                // An existing loop block is recognized by a size byte of 11 followed by the
                // NETSCAPE2.0 identifier.
                var loop = label == 0xff &&
                    position + 12 <= gif.Length &&
                    gif[position] == 11 &&
                    gif.AsSpan(position + 1, 11).SequenceEqual("NETSCAPE2.0"u8);
                position = SkipSubBlocks(gif, position);
                if (label != 0xf9 && !loop)
                {
                    animated.Write(gif.AsSpan(start, position - start));
                }
            }
            else
            {
                // Anything else must be an image descriptor (0x2c) whose 9 bytes are present; its
                // last byte is the packed field that flags a local color table.
                if (marker != 0x2c || position + 9 >= gif.Length)
                {
                    throw new InvalidDataException("The GIF contains an invalid image block.");
                }

                var packed = gif[position + 8];
                position += 9;
                if ((packed & 0x80) != 0)
                {
                    position += 3 * (1 << ((packed & 0x07) + 1));
                }

                if (position >= gif.Length)
                {
                    throw new InvalidDataException("The GIF frame color table is truncated.");
                }

                position++; // LZW minimum-code-size byte.
                position = SkipSubBlocks(gif, position);
                // The new control block precedes the copied image, with the delay stored low byte
                // first; e.g. a delay of 6 is written as 6, 0.
                animated.Write(stackalloc byte[]
                {
                    0x21, 0xf9, 4, 0x08, (byte)delay, (byte)(delay >> 8), 0, 0
                });
                animated.Write(gif.AsSpan(start, position - start));
                frames++;
            }
        }

        throw new InvalidDataException("The GIF is missing its trailer.");
    }

    /// <summary>
    /// Walks length-prefixed sub-blocks up to the zero-length terminator and returns the index just
    /// past it; e.g. bytes 2, a, b, 0 advance by 4. Throws if a length runs past the end or no
    /// terminator is found.
    /// </summary>
    private static int SkipSubBlocks(byte[] gif, int position)
    {
        while (position < gif.Length)
        {
            var length = gif[position++];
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
