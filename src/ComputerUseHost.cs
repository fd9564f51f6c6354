using System.Buffers.Binary;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace Soldetix.EndUserInstaller;

/// <summary>
/// The helper that the local PC connector runs (--computer-use-host) to act on this PC with the
/// user's own permissions: one JSON request a line on standard input, one JSON answer a line on
/// standard output, carrying the request's "id".
/// </summary>
internal static class ComputerUseHost
{
    internal static void Run()
    {
        while (Console.In.ReadLine() is { } line)
        {
            using var buffer = new MemoryStream();
            using (var writer = new Utf8JsonWriter(buffer))
            {
                JsonDocument? request = null;
                try { request = JsonDocument.Parse(line); }
                catch (JsonException) { }
                using (request)
                {
                    writer.WriteStartObject();
                    writer.WritePropertyName("id");
                    if (request?.RootElement is { ValueKind: JsonValueKind.Object } root && root.TryGetProperty("id", out var id)) id.WriteTo(writer);
                    else writer.WriteNullValue();
                    if (request is null) writer.WriteString("error", "The request is not JSON.");
                    else
                    {
                        // A failed Windows call, such as any call on a PC without them, is an answer too.
                        try { Answer(request.RootElement, writer); }
                        catch (Exception exception) { writer.WriteString("error", exception.Message); }
                    }
                    writer.WriteEndObject();
                }
            }
            Console.Out.WriteLine(Encoding.UTF8.GetString(buffer.ToArray()));
            Console.Out.Flush();
        }
    }

    static void Answer(JsonElement request, Utf8JsonWriter writer)
    {
        switch (Text(request, "action"))
        {
            case "screenshot":
                var (png, width, height) = Screenshot();
                writer.WriteString("png", png);
                writer.WriteNumber("width", width);
                writer.WriteNumber("height", height);
                break;
            case "click":
                var button = request.TryGetProperty("button", out _) ? Text(request, "button") : "left";
                if (button is not ("left" or "right")) throw new InvalidDataException($"Unknown button \"{button}\".");
                Click(Number(request, "x"), Number(request, "y"), button == "right");
                writer.WriteBoolean("ok", true);
                break;
            case "type":
                Type(Text(request, "text"));
                writer.WriteBoolean("ok", true);
                break;
            case var action:
                throw new InvalidDataException($"Unknown action \"{action}\".");
        }
    }

    static string Text(JsonElement request, string name) =>
        request.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()!
            : throw new InvalidDataException($"\"{name}\" is missing or not text.");

    static int Number(JsonElement request, string name) =>
        request.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number)
            ? number
            : throw new InvalidDataException($"\"{name}\" is missing or not a whole number.");

    const int ScreenWidth = 0, ScreenHeight = 1, SourceCopy = 0x00CC0020;
    const uint MouseInputType = 0, KeyboardInputType = 1, LeftDown = 0x0002, LeftUp = 0x0004, RightDown = 0x0008, RightUp = 0x0010, KeyUp = 0x0002, Unicode = 0x0004;

    [StructLayout(LayoutKind.Sequential)]
    struct Input { public uint Type; public InputData Data; }

    [StructLayout(LayoutKind.Explicit)]
    struct InputData { [FieldOffset(0)] public MouseInput Mouse; [FieldOffset(0)] public KeyboardInput Keyboard; }

    [StructLayout(LayoutKind.Sequential)]
    struct MouseInput { public int X, Y; public uint MouseData, Flags, Time; public nint ExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    struct KeyboardInput { public ushort VirtualKey, ScanCode; public uint Flags, Time; public nint ExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    struct BitmapInfoHeader { public uint Size; public int Width, Height; public ushort Planes, BitCount; public uint Compression, SizeImage; public int XPelsPerMeter, YPelsPerMeter; public uint ClrUsed, ClrImportant; }

    [DllImport("user32.dll")] static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll", SetLastError = true)] static extern bool SetCursorPos(int x, int y);
    [DllImport("user32.dll", SetLastError = true)] static extern uint SendInput(uint count, Input[] inputs, int size);
    [DllImport("user32.dll")] static extern nint GetDC(nint window);
    [DllImport("user32.dll")] static extern int ReleaseDC(nint window, nint context);
    [DllImport("gdi32.dll")] static extern nint CreateCompatibleDC(nint context);
    [DllImport("gdi32.dll")] static extern nint CreateCompatibleBitmap(nint context, int width, int height);
    [DllImport("gdi32.dll")] static extern nint SelectObject(nint context, nint handle);
    [DllImport("gdi32.dll", SetLastError = true)] static extern bool BitBlt(nint target, int x, int y, int width, int height, nint source, int sourceX, int sourceY, int operation);
    [DllImport("gdi32.dll")] static extern int GetDIBits(nint context, nint bitmap, uint start, uint lines, byte[] bits, ref BitmapInfoHeader info, uint usage);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(nint handle);
    [DllImport("gdi32.dll")] static extern bool DeleteDC(nint context);

    static void Send(Input[] inputs)
    {
        if (SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>()) != inputs.Length) throw new Win32Exception();
    }

    static void Click(int x, int y, bool right)
    {
        if (!SetCursorPos(x, y)) throw new Win32Exception();
        Send([
            new Input { Type = MouseInputType, Data = { Mouse = new MouseInput { Flags = right ? RightDown : LeftDown } } },
            new Input { Type = MouseInputType, Data = { Mouse = new MouseInput { Flags = right ? RightUp : LeftUp } } },
        ]);
    }

    static void Type(string text)
    {
        if (text.Length == 0) return;
        Send(text.SelectMany(character => new[]
        {
            new Input { Type = KeyboardInputType, Data = { Keyboard = new KeyboardInput { ScanCode = character, Flags = Unicode } } },
            new Input { Type = KeyboardInputType, Data = { Keyboard = new KeyboardInput { ScanCode = character, Flags = Unicode | KeyUp } } },
        }).ToArray());
    }

    static (string Png, int Width, int Height) Screenshot()
    {
        int width = GetSystemMetrics(ScreenWidth), height = GetSystemMetrics(ScreenHeight);
        if (width <= 0 || height <= 0) throw new InvalidOperationException("The screen size could not be read.");
        var screen = GetDC(0);
        if (screen == 0) throw new InvalidOperationException("The screen could not be read.");
        var memory = CreateCompatibleDC(screen);
        var bitmap = CreateCompatibleBitmap(screen, width, height);
        try
        {
            var previous = SelectObject(memory, bitmap);
            if (!BitBlt(memory, 0, 0, width, height, screen, 0, 0, SourceCopy)) throw new Win32Exception();
            SelectObject(memory, previous);
            // A negative height asks for the rows top-down, as PNG stores them.
            var info = new BitmapInfoHeader { Size = (uint)Marshal.SizeOf<BitmapInfoHeader>(), Width = width, Height = -height, Planes = 1, BitCount = 32 };
            var pixels = new byte[width * height * 4];
            if (GetDIBits(memory, bitmap, 0, (uint)height, pixels, ref info, 0) == 0) throw new InvalidOperationException("The screen pixels could not be read.");
            return (Convert.ToBase64String(Png(pixels, width, height)), width, height);
        }
        finally
        {
            DeleteObject(bitmap);
            DeleteDC(memory);
            ReleaseDC(0, screen);
        }
    }

    /// <summary>
    /// An 8-bit RGB PNG of BGRA pixels: each row filter-free, the rows deflated with ZLibStream.
    /// </summary>
    static byte[] Png(byte[] bgra, int width, int height)
    {
        using var rows = new MemoryStream();
        using (var zlib = new ZLibStream(rows, CompressionLevel.Fastest, leaveOpen: true))
        {
            var row = new byte[1 + width * 3];
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    var pixel = (y * width + x) * 4;
                    row[1 + x * 3] = bgra[pixel + 2];
                    row[2 + x * 3] = bgra[pixel + 1];
                    row[3 + x * 3] = bgra[pixel];
                }
                zlib.Write(row);
            }
        }
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8;
        header[9] = 2;
        using var png = new MemoryStream();
        png.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10]);
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", rows.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    static void Chunk(Stream png, string type, byte[] data)
    {
        var typed = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        var number = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
        png.Write(number);
        png.Write(typed);
        BinaryPrimitives.WriteUInt32BigEndian(number, Crc32(typed));
        png.Write(number);
    }

    static uint Crc32(byte[] data)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var value in data)
        {
            crc ^= value;
            for (var bit = 0; bit < 8; bit++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
        }
        return ~crc;
    }
}
