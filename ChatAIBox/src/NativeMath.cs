/*
 * Renders LaTeX into a transparent PNG on the thread pool, using a font loaded once from the app
 * folder and a cache keyed by size, theme and source. One lock covers rendering and the cache, so
 * concurrent calls run one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using CSharpMath.SkiaSharp;
using Typography.OpenFont;
using SkiaSharp;

namespace ChatAIBox;
internal static class NativeMath {
    private static readonly object gate = new();
    private static readonly Dictionary<string, Result> cache = [];
    private static readonly Lazy<Typeface> font = new(() => {
        using var stream = File.OpenRead(Path.Combine(AppContext.BaseDirectory, "Assets/fonts/HarmonyOS_Sans_SC_Regular.ttf"));
        return new OpenFontReader().Read(stream);
    });
    public static Task<Result> RenderAsync(string latex, double size, bool dark) => Task.Run(() => {
        lock (gate) {
            if (latex.Length > 20_000) throw new InvalidDataException("公式过长");
            // Example: size 16, dark mode and x^2 give the key "16:True:x^2".
            var key = size + ":" + dark + ":" + latex;
            if (cache.TryGetValue(key, out var cached))return cached;
            var painter = new MathPainter { LaTeX = latex, FontSize = (float)size, TextColor = dark ? new SKColor(238, 232, 224) : new SKColor(37, 42, 48), DisplayErrorInline = false, LocalTypefaces = [font.Value] };
            var error = painter.ErrorMessage;
            if (error?.Length > 0) throw new InvalidDataException(error);
            var bounds = painter.Measure();
            if (!float.IsFinite(bounds.Width) || !float.IsFinite(bounds.Height) || bounds.Width <= 0 || bounds.Height <= 0 || bounds.Width > 16000 || bounds.Height > 4000 || bounds.Width * bounds.Height > 4_000_000) throw new InvalidDataException("公式尺寸过大或无有效内容");
            // A 3-unit margin is added on each side, e.g. a width of 100.2 becomes 101 + 6 = 107.
            // The bitmap is twice that, 214 pixels, while Result keeps the logical 107.
            var width = (int)Math.Ceiling(bounds.Width) + 6;
            var height = (int)Math.Ceiling(bounds.Height) + 6;
            using var surface = SKSurface.Create(new SKImageInfo(width * 2, height * 2));
            surface.Canvas.Clear(SKColors.Transparent);
            surface.Canvas.Scale(2);
            painter.Draw(surface.Canvas, 3 - bounds.Left, 3 - bounds.Top);
            using var image = surface.Snapshot();
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            var result = new Result(data.ToArray(), width, height);
            // Once 64 entries are reached, the whole cache is dropped rather than evicting single
            // entries.
            if (cache.Count >= 64) cache.Clear();
            cache[key] = result;
            return result;
        }
    });
    internal sealed record Result(byte[] Png, double Width, double Height);
}
