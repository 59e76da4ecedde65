/*
 * Imports a user font by loading it with SkiaSharp, rebuilding its tables into a new sfnt file on
 * the thread pool, and saving it under a new GUID in the storage fonts folder. Resolve turns saved
 * settings back into a FontFamily. It copies the stored file into the app's Assets folder so an
 * ms-appx URI can reach it. Otherwise it falls back to the bundled font, or to a system family of
 * that name.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ChatAIBox.Core;
using Microsoft.UI.Xaml.Media;
using SkiaSharp;

namespace ChatAIBox;

public static class FontService {
    public static FontFamily Default => new("ms-appx:///Assets/fonts/HarmonyOS_Sans_SC_Regular.ttf#HarmonyOS Sans SC");
    private static string Folder => Path.Combine(App.Storage.Root, "fonts");
    public static async Task<(string Id, string Family)> ImportAsync(byte[] bytes)
    {
        using var data = SKData.CreateCopy(bytes);
        using var face = SKTypeface.FromData(data) ?? throw new InvalidDataException("字体文件无法读取");
        // The using declarations keep face alive across the await, so Sfnt still reads a valid
        // typeface on the worker thread.
        var repacked = await Task.Run(() => Sfnt(face));
        var id = Guid.NewGuid().ToString();
        Directory.CreateDirectory(Folder);
        await File.WriteAllBytesAsync(Path.Combine(Folder, id + ".ttf"), repacked);
        return (id, face.FamilyName);
    }
    public static FontFamily Resolve(Settings settings)
    {
        if (Guid.TryParse(settings.FontFileId, out _))
        {
            var source = Path.Combine(Folder, settings.FontFileId + ".ttf");
            if (File.Exists(source))
            {
                var dir = Path.Combine(AppContext.BaseDirectory, "Assets", "user-fonts");
                Directory.CreateDirectory(dir);
                var bundled = Path.Combine(dir, settings.FontFileId + ".ttf");
                if (!File.Exists(bundled)) File.Copy(source, bundled);
                return new($"ms-appx:///Assets/user-fonts/{settings.FontFileId}.ttf#{settings.FontFamily}");
            }
        }
        return settings.FontFamily is "" or "HarmonyOS Sans SC" ? Default : new(settings.FontFamily);
    }
    private static byte[] Sfnt(SKTypeface face)
    {
        // Tables are written in ascending tag order, and a font with zero tables or more than 256
        // is rejected.
        var tags = face.GetTableTags().Order().ToArray();
        if (tags.Length is 0 or > 256) throw new InvalidDataException("不支持此字体容器");
        var tables = tags.Select(face.GetTableData).ToArray();
        var head = Array.IndexOf(tags, (uint)0x68656164);
        // Bytes 8–11 of the table at index head are zeroed first, so the whole-file checksum taken
        // after every table is copied sees that field as zero; the adjustment is then written into
        // the same field.
        if (head >= 0 && tables[head].Length >= 12) tables[head].AsSpan(8, 4).Clear();
        // The size is the 12-byte header, 16 bytes per table record, and each table padded to a
        // 4-byte boundary, e.g. a 13-byte table takes 16.
        var bytes = new byte[12 + 16 * tags.Length + tables.Sum(t => (t.Length + 3) & ~3)];
        var span = bytes.AsSpan();
        Write32(span, tags.Contains((uint)0x43464620) ? 0x4F54544Fu : 0x00010000u);
        Write16(span[4..], tags.Length);
        // With 10 tables, power is 3, searchRange is 128, entrySelector is 3 and rangeShift is 160
        // - 128 = 32.
        var power = (int)Math.Floor(Math.Log2(tags.Length));
        Write16(span[6..], 16 * (1 << power));
        Write16(span[8..], power);
        Write16(span[10..], 16 * tags.Length - 16 * (1 << power));
        var offset = 12 + 16 * tags.Length;
        var headOffset = 0;
        for (var i = 0; i < tags.Length; i++)
        {
            var entry = span[(12 + i * 16)..];
            Write32(entry, tags[i]);
            Write32(entry[4..], Checksum(tables[i]));
            Write32(entry[8..], (uint)offset);
            Write32(entry[12..], (uint)tables[i].Length);
            tables[i].CopyTo(bytes, offset);
            if (i == head) headOffset = offset;
            offset += (tables[i].Length + 3) & ~3;
        }
        if (headOffset > 0) Write32(span[(headOffset + 8)..], 0xB1B0AFBAu - Checksum(bytes));
        return bytes;
    }
    private static uint Checksum(ReadOnlySpan<byte> bytes)
    {
        uint sum = 0;
        for (var i = 0; i < bytes.Length; i += 4)
        {
            uint value = 0;
            // Reads big-endian 32-bit words and pads a trailing partial word with zero bytes,
            // which matches the zero padding left in the file.
            for (var j = 0; j < 4; j++) value = (value << 8) | (i + j >= bytes.Length ? 0u : bytes[i + j]);
            sum += value;
        }
        return sum;
    }
    private static void Write16(Span<byte> span, int value) => BinaryPrimitives.WriteUInt16BigEndian(span, (ushort)value);
    private static void Write32(Span<byte> span, uint value) => BinaryPrimitives.WriteUInt32BigEndian(span, value);
}
