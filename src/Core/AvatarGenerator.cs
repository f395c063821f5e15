/*
 * Turns either a skin PNG or a player name into a square pixel-art head, returned as a frozen
 * Bgra32 bitmap. Skin input is decoded, and ReadRegion crops it into square BGRA face buffers.
 * Those buffers are then either drawn as a tilted cube by RenderHead and RasterQuad, or flattened
 * and enlarged by ScaleUp. Name input is hashed, so the same name always picks the same skin, hair
 * and eye colours for a fixed pattern; the key "steve" uses a fixed pixel table instead. Every
 * face buffer is row-major, four bytes per pixel in B, G, R, A order.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MCLauncher.Core;

/// <summary>
/// 程序生成的像素风角色头像。
/// Steve 是游戏经典角色，用原版 8x8 正脸像素表（取自原版肤色贴图），开箱即得；
/// 其他玩家名用名字的 MD5 确定性地生成同样的 8x8 头像（肤色/发色/眼色由字节取色），
/// 同一玩家总是同一张脸，供启动页与设置页使用。
/// </summary>
public static class AvatarGenerator
{
    // 8x8 索引像素（行优先，H=发色 S=肤色 W=眼白 P=眼睛 N=鼻影 M=嘴角）
    private static readonly string FacePattern = "HHHHHHHHHHHHHHHHHSSSSSSHHSSSSSSHSWPSSPWSSSSSSSSSSSSNNSSSSSMMMMSS";

    // Steve 正脸像素表，取自原版 steve 皮肤贴图（头部六面展开中的正面）
    private static readonly string[][] StevePixels =
    {
        new[] { "332411", "332411", "3F2A15", "3F2A15", "3F2A15", "3F2A15", "332411", "2B1E0D" },
        new[] { "241808", "332411", "332411", "3F2A15", "3F2A15", "332411", "3F2A15", "332411" },
        new[] { "2B1E0D", "9B6349", "B3795E", "B7836B", "B3795E", "AA7259", "9B6349", "342512" },
        new[] { "9B6349", "AA7259", "B3795E", "B3795E", "AA7259", "AA7259", "AA7259", "9B6349" },
        new[] { "AA7259", "FFFFFF", "523D89", "AA7259", "9B6349", "523D89", "FFFFFF", "AA7259" },
        new[] { "9B6349", "AA7259", "AA7259", "6A4030", "6A4030", "AA7259", "AA7259", "9B6349" },
        new[] { "90593F", "8F5E3E", "492510", "774235", "774235", "421D0A", "8F5E3E", "815339" },
        new[] { "94603E", "815339", "421D0A", "492510", "421D0A", "492510", "815339", "8F5E3E" }
    };
    /// <summary>
    /// Fills the side and top of the steve head, because the fixed table covers only the front
    /// face.
    /// </summary>
    private static readonly Color SteveHair = Color.FromRgb(0x33, 0x24, 0x17);

    /// <summary>
    /// Each palette is indexed by one hash byte modulo its length, so adding or removing entries
    /// changes the colours that existing names map to.
    /// </summary>
    private static readonly Color[] SkinTones =
    {
        Color.FromRgb(0xC6, 0x88, 0x63), Color.FromRgb(0xD9, 0xA9, 0x80), Color.FromRgb(0xB2, 0x7D, 0x59),
        Color.FromRgb(0xF0, 0xC9, 0xA0), Color.FromRgb(0x93, 0x63, 0x44), Color.FromRgb(0xE3, 0xB4, 0x8B)
    };
    private static readonly Color[] HairTones =
    {
        Color.FromRgb(0x1A, 0x14, 0x10), Color.FromRgb(0x2E, 0x1B, 0x10), Color.FromRgb(0x4A, 0x2C, 0x18),
        Color.FromRgb(0x6B, 0x3B, 0x1E), Color.FromRgb(0xB8, 0x86, 0x3A), Color.FromRgb(0x7A, 0x2E, 0x1B),
        Color.FromRgb(0x53, 0x4F, 0x4B)
    };
    private static readonly Color[] EyeTones =
    {
        Color.FromRgb(0x2E, 0x4A, 0x7D), Color.FromRgb(0x33, 0x5E, 0x3A), Color.FromRgb(0x3E, 0x2A, 0x1C)
    };

    /// <summary>
    /// Draws a 3D head from the skin's front, side and top plus the matching second-layer regions.
    /// It returns null when the data can't be decoded, is under 64x64, or any step throws. Offsets
    /// are in 64-wide units times scale, so a 128x128 skin gives scale 2 and a 16x16 face read at
    /// (16,16).
    /// </summary>
    public static BitmapSource CreateFromSkin3D(byte[] skinPng, int size = 88)
    {
        try
        {
            using var ms = new MemoryStream(skinPng);
            // Converting to Bgra32 lets every later byte read assume B, G, R, A order, whatever
            // the PNG's own pixel format.
            var frame = new FormatConvertedBitmap(BitmapDecoder.Create(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0], PixelFormats.Bgra32, null, 0);
            frame.Freeze();
            if (frame.PixelWidth < 64 || frame.PixelHeight < 64) return null;
            int scale = Math.Max(1, frame.PixelWidth / 64);
            byte[] face = ReadRegion(frame, 8 * scale, 8 * scale, 8 * scale);
            byte[] left = ReadRegion(frame, 0, 8 * scale, 8 * scale);
            byte[] top = ReadRegion(frame, 8 * scale, 0, 8 * scale);
            byte[] hatFace = ReadRegion(frame, 40 * scale, 8 * scale, 8 * scale);
            byte[] hatLeft = ReadRegion(frame, 32 * scale, 8 * scale, 8 * scale);
            byte[] hatTop = ReadRegion(frame, 40 * scale, 0, 8 * scale);
            return RenderHead(size, face, left, top, hatFace, hatLeft, hatTop);
        }
        catch { return null; }
    }

    /// <summary>
    /// A null or blank name falls back to "steve", and names are trimmed and lower-cased first, so
    /// " Alex" and "alex" give the same head. The second-layer arguments are null, so only the
    /// three base planes are drawn.
    /// </summary>
    public static BitmapSource Create(string name, int size = 88)
    {
        string key = string.IsNullOrWhiteSpace(name) ? "steve" : name.Trim().ToLowerInvariant();
        bool steve = key == "steve";
        // Digest bytes 3, 4 and 5 choose skin, hair and eye colour; for example hash[4] = 200
        // gives 200 % 7 = 4, the fifth hair tone.
        byte[] hash = MD5.HashData(Encoding.UTF8.GetBytes(key));

        Color hair = steve ? SteveHair : HairTones[hash[4] % HairTones.Length];
        byte[] face = steve ? BuildSteveFace() : BuildFace(FacePattern, hair, SkinTones[hash[3] % SkinTones.Length], EyeTones[hash[5] % EyeTones.Length]);
        // The side is plain hair colour and the top is hair brightened by 1.12; RenderHead then
        // applies its own 0.86 and 1.12 shading to those planes as well.
        return RenderHead(size, face, SolidFace(hair), SolidFace(Scale(hair, 1.12)), null, null, null);
    }

    /// <summary>
    /// Parses each "RRGGBB" entry into an opaque pixel with the channels reordered to B, G, R, A;
    /// for example "FFFFFF" becomes bytes 255, 255, 255, 255.
    /// </summary>
    private static byte[] BuildSteveFace()
    {
        var face = new byte[8 * 8 * 4];
        for (int y = 0; y < 8; y++)
            for (int x = 0; x < 8; x++)
            {
                string hex = StevePixels[y][x];
                int r = Convert.ToInt32(hex[0..2], 16);
                int g = Convert.ToInt32(hex[2..4], 16);
                int b = Convert.ToInt32(hex[4..6], 16);
                int o = (y * 8 + x) * 4;
                face[o] = (byte)b; face[o + 1] = (byte)g; face[o + 2] = (byte)r; face[o + 3] = 255;
            }
        return face;
    }

    /// <summary>
    /// Nose shadow and mouth are the skin tone scaled to 86% and 60%, and the eye white is the same
    /// light grey for every name.
    /// </summary>
    private static byte[] BuildFace(string pattern, Color hair, Color skin, Color pupil)
    {
        var face = new byte[8 * 8 * 4];
        var white = Color.FromRgb(0xF2, 0xF2, 0xF2);
        var shadow = Scale(skin, 0.86);
        var mouth = Scale(skin, 0.60);
        for (int i = 0; i < 64; i++)
        {
            // Any letter outside H,S,W,P,N,M falls back to skin, so a typo in FacePattern cannot throw.
            Color c = pattern[i] switch
            {
                'H' => hair,
                'S' => skin,
                'W' => white,
                'P' => pupil,
                'N' => shadow,
                'M' => mouth,
                _ => skin
            };
            int o = i * 4;
            face[o] = c.B; face[o + 1] = c.G; face[o + 2] = c.R; face[o + 3] = 255;
        }
        return face;
    }

    /// 整脸单色（用于侧面与顶面）
    private static byte[] SolidFace(Color color)
    {
        // Always 8x8 and opaque, so RasterQuad derives side 8 from its 256 bytes.
        var buffer = new byte[64 * 4];
        for (int i = 0; i < 64; i++)
        {
            buffer[i * 4] = color.B; buffer[i * 4 + 1] = color.G; buffer[i * 4 + 2] = color.R; buffer[i * 4 + 3] = 255;
        }
        return buffer;
    }

    /// 把正面、左面、顶面三个正方形纹理面（以及可选的第二层）投影成 3D 头部，用软件光栅化绘制到位图
    private static BitmapSource RenderHead(int size, byte[] face, byte[] left, byte[] top,
        byte[] hatFace, byte[] hatLeft, byte[] hatTop)
    {
        static double Inflate(double v) => 4 + (v - 4) * 1.12;   // 第二套型壳整体外扩

        // 与 Minecraft 皮肤预览一致的轻微俯视角：更有 3D 立体感，又不丢正面辨识度
        const double yaw = 16.0 * Math.PI / 180.0;
        const double pitch = 11.0 * Math.PI / 180.0;
        // Project is orthographic: it rotates about the vertical axis by yaw, mixes depth into
        // screen Y for the pitch tilt, then drops depth. Parallel edges therefore stay parallel,
        // and each face projects to a parallelogram.
        double cy = Math.Cos(yaw), sy = Math.Sin(yaw), cp = Math.Cos(pitch), sp = Math.Sin(pitch);
        (double X, double Y) Project(double x, double y, double z)
        {
            double x1 = x * cy + z * sy;
            double z1 = -x * sy + z * cy;
            return (x1, y * cp + z1 * sp);
        }
        // The fit uses the inflated cube, from -0.48 to 8.48 (4 ± 4 × 1.12), so the head keeps the
        // same size whether or not the second layer is drawn; its eight corners give the projected
        // extent.
        const double lo = 4 - 4 * 1.12, hi = 4 + 4 * 1.12;
        double minX = double.MaxValue, maxX = double.MinValue;
        double minY = double.MaxValue, maxY = double.MinValue;
        foreach (double x in new[] { lo, hi })
        foreach (double y in new[] { lo, hi })
        foreach (double z in new[] { lo, hi })
        {
            var (X, Y) = Project(x, y, z);
            minX = Math.Min(minX, X); maxX = Math.Max(maxX, X);
            minY = Math.Min(minY, Y); maxY = Math.Max(maxY, Y);
        }
        // One uniform scale fits the larger projected extent into the image with 1.5 pixels of
        // slack, so for size 88 it spans 86.5 pixels; the offsets then centre the box.
        double scale = (size - 1.5) / Math.Max(maxX - minX, maxY - minY);
        double offsetX = (size - (maxX - minX) * scale) / 2 - minX * scale;
        double offsetY = (size - (maxY - minY) * scale) / 2 - minY * scale;
        var buffer = new byte[size * size * 4];

        // Projects four model corners to pixel space and rasterizes them into the shared buffer.
        // There is no depth test, so each call paints over what earlier calls left.
        void RasterPlane(double[][] modelCorners, byte[] tex, double shade, bool blend)
        {
            var corners = new double[4][];
            for (int i = 0; i < 4; i++)
            {
                var (X, Y) = Project(modelCorners[i][0], modelCorners[i][1], modelCorners[i][2]);
                corners[i] = new[] { X * scale + offsetX, Y * scale + offsetY };
            }
            RasterQuad(corners, tex, shade, blend, buffer, size);
        }

        // Call order is the visibility rule: the front, then the side shaded to 86%, then the top
        // brightened to 112%, and only then the second layer.
        RasterPlane(new[]
        {
            new[] { 0.0, 0.0, 8.0 },
            new[] { 8.0, 0.0, 8.0 },
            new[] { 8.0, 8.0, 8.0 },
            new[] { 0.0, 8.0, 8.0 }
        }, face, 1.00, false);

        RasterPlane(new[]
        {
            new[] { 0.0, 0.0, 0.0 },
            new[] { 0.0, 0.0, 8.0 },
            new[] { 0.0, 8.0, 8.0 },
            new[] { 0.0, 8.0, 0.0 }
        }, left, 0.86, false);

        RasterPlane(new[]
        {
            new[] { 0.0, 0.0, 0.0 },
            new[] { 8.0, 0.0, 0.0 },
            new[] { 8.0, 0.0, 8.0 },
            new[] { 0.0, 0.0, 8.0 }
        }, top, 1.12, false);

        // 第二套型壳：整层向外膨胀后叠加，透明处露出第一套型，形成发帽/外轮廓
        if (hatFace != null && hatLeft != null && hatTop != null)
        {
            // Inflate(0) is -0.48 and Inflate(8) is 8.48, so each second-layer plane sits just
            // outside its base plane and is blended over it.
            RasterPlane(new[]
            {
                new[] { Inflate(0), Inflate(0), Inflate(8) },
                new[] { Inflate(8), Inflate(0), Inflate(8) },
                new[] { Inflate(8), Inflate(8), Inflate(8) },
                new[] { Inflate(0), Inflate(8), Inflate(8) }
            }, hatFace, 1.00, true);

            RasterPlane(new[]
            {
                new[] { Inflate(0), Inflate(0), Inflate(0) },
                new[] { Inflate(0), Inflate(0), Inflate(8) },
                new[] { Inflate(0), Inflate(8), Inflate(8) },
                new[] { Inflate(0), Inflate(8), Inflate(0) }
            }, hatLeft, 0.86, true);

            RasterPlane(new[]
            {
                new[] { Inflate(0), Inflate(0), Inflate(0) },
                new[] { Inflate(8), Inflate(0), Inflate(0) },
                new[] { Inflate(8), Inflate(0), Inflate(8) },
                new[] { Inflate(0), Inflate(0), Inflate(8) }
            }, hatTop, 1.12, true);
        }

        // The stride of size × 4 bytes matches the row-major buffer, and freezing makes the bitmap
        // read-only and usable from other threads.
        var wb = new WriteableBitmap(size, size, 96, 96, PixelFormats.Bgra32, null);
        wb.WritePixels(new Int32Rect(0, 0, size, size), buffer, size * 4, 0);
        wb.Freeze();
        return wb;
    }

    /// 从皮肤贴图中读出一块 side x side 的 BGRA 像素
    private static byte[] ReadRegion(BitmapSource source, int x, int y, int side)
    {
        // An out-of-range rectangle throws; both callers run this inside a try that turns the
        // failure into null.
        var frame = new CroppedBitmap(source, new Int32Rect(x, y, side, side));
        frame.Freeze();
        var buffer = new byte[side * side * 4];
        frame.CopyPixels(buffer, side * 4, 0);
        return buffer;
    }

    /// 把一个正方形纹理面（8x8，高清皮肤为 16x16 等）光栅化到已投影的四边形上，按最近邻取样，保证放大之后依然是清晰硬朗的像素块
    private static void RasterQuad(double[][] corners, byte[] tex, double shade, bool blend, byte[] buffer, int size)
    {
        // The texture is taken as square: 256 bytes gives side 8, and 1024 gives side 16.
        int side = (int)Math.Sqrt(tex.Length / 4);
        var pa = corners[0];
        var pb = corners[1];
        var pd = corners[3];
        // Edges 0→1 and 0→3 span the parallelogram. Corner 2 only widens the bounding box, which
        // is enough because the orthographic projection keeps the quad a parallelogram.
        double e1x = pb[0] - pa[0], e1y = pb[1] - pa[1];
        double e2x = pd[0] - pa[0], e2y = pd[1] - pa[1];
        double det = e1x * e2y - e1y * e2x;
        // A near-zero determinant means the plane is seen edge-on and covers no area.
        if (Math.Abs(det) < 1e-6) return;
        int minX = (int)Math.Floor(Math.Min(Math.Min(pa[0], pb[0]), Math.Min(corners[2][0], pd[0])));
        int maxX = (int)Math.Ceiling(Math.Max(Math.Max(pa[0], pb[0]), Math.Max(corners[2][0], pd[0])));
        int minY = (int)Math.Floor(Math.Min(Math.Min(pa[1], pb[1]), Math.Min(corners[2][1], pd[1])));
        int maxY = (int)Math.Ceiling(Math.Max(Math.Max(pa[1], pb[1]), Math.Max(corners[2][1], pd[1])));
        for (int sy = Math.Max(0, minY); sy < Math.Min(size, maxY); sy++)
        for (int sx = Math.Max(0, minX); sx < Math.Min(size, maxX); sx++)
        {
            double rx = sx + 0.5 - pa[0];
            double ry = sy + 0.5 - pa[1];
            // Solves "pixel centre minus corner 0 = alpha·e1 + beta·e2" by Cramer's rule. Alpha
            // runs along 0→1 (texture x) and beta along 0→3 (texture y), and both lie in [0, 1]
            // only inside the quad; for side 8, alpha 0.3 picks column 2.
            double alpha = (rx * e2y - ry * e2x) / det;
            double beta = (e1x * ry - e1y * rx) / det;
            if (alpha < 0 || alpha > 1 || beta < 0 || beta > 1) continue;
            // Clamping handles alpha or beta exactly equal to 1, which would otherwise index texel
            // side, one past the last.
            int tx = Math.Clamp((int)(alpha * side), 0, side - 1);
            int ty = Math.Clamp((int)(beta * side), 0, side - 1);
            int t = (ty * side + tx) * 4;
            byte a = tex[t + 3];
            // Fully transparent texels are skipped in both modes, leaving whatever the buffer
            // already holds.
            if (a == 0) continue;
            int o = (sy * size + sx) * 4;
            double sr = tex[t + 2] * shade, sg = tex[t + 1] * shade, sb = tex[t] * shade;
            if (!blend || a == 255)
            {
                buffer[o] = (byte)Math.Min(255, sb);
                buffer[o + 1] = (byte)Math.Min(255, sg);
                buffer[o + 2] = (byte)Math.Min(255, sr);
                buffer[o + 3] = 255;
            }
            else
            {
                // Partial alpha mixes with the colour already there, and stored alpha accumulates
                // up to 255: 128 over an empty pixel gives 128, while over an opaque pixel it
                // stays 255.
                double k = a / 255.0;
                buffer[o] = (byte)(Math.Min(255, sb) * k + buffer[o] * (1 - k));
                buffer[o + 1] = (byte)(Math.Min(255, sg) * k + buffer[o + 1] * (1 - k));
                buffer[o + 2] = (byte)(Math.Min(255, sr) * k + buffer[o + 2] * (1 - k));
                buffer[o + 3] = (byte)Math.Min(255, buffer[o + 3] + a);
            }
        }
    }

    /// <summary>
    /// Flat variant that enlarges only the front face, with the second layer mixed over it, or
    /// returns null on failure. Unlike CreateFromSkin3D it accepts 64x32 skins; for those the
    /// height test fails and no second layer is read.
    /// </summary>
    public static BitmapSource CreateFromSkin(byte[] skinPng, int size = 88)
    {
        try
        {
            using var ms = new MemoryStream(skinPng);
            var frame = new FormatConvertedBitmap(BitmapDecoder.Create(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0], PixelFormats.Bgra32, null, 0);
            frame.Freeze();
            if (frame.PixelWidth < 64 || frame.PixelHeight < 32) return null;
            int scale = Math.Max(1, frame.PixelWidth / 64);
            byte[] face = ReadRegion(frame, 8 * scale, 8 * scale, 8 * scale);
            byte[] hat = frame.PixelHeight >= 64 * scale ? ReadRegion(frame, 40 * scale, 8 * scale, 8 * scale) : null;
            return ScaleUp(face, hat, 8 * scale, size);
        }
        catch { return null; }
    }

    /// 把一张 8x8 皮肤面最近邻放大成头像，保持像素感
    private static WriteableBitmap ScaleUp(byte[] face, byte[] overlay, int srcSide, int size)
    {
        size = Math.Max(srcSide, size);
        var buffer = new byte[size * size * 4];
        for (int y = 0; y < size; y++)
        {
            // Nearest-neighbour mapping by integer division. With srcSide 8 and size 88, each
            // source pixel covers 11 output pixels, and y = 87 maps to 696 / 88 = 7.
            int srcY = y * srcSide / size;
            for (int x = 0; x < size; x++)
            {
                int srcX = x * srcSide / size;
                int s = (srcY * srcSide + srcX) * 4;
                int d = (y * size + x) * 4;
                byte b = face[s], g = face[s + 1], r = face[s + 2];
                // 第二层（帽子层）按 alpha 混合，透明处保留基础层
                byte a = overlay != null ? overlay[s + 3] : (byte)0;
                // Output is always opaque: overlay alpha only weights the mix, and the base face's
                // own alpha is discarded.
                if (a > 0)
                {
                    double k = a / 255.0;
                    b = (byte)(overlay[s] * k + b * (1 - k));
                    g = (byte)(overlay[s + 1] * k + g * (1 - k));
                    r = (byte)(overlay[s + 2] * k + r * (1 - k));
                }
                buffer[d] = b; buffer[d + 1] = g; buffer[d + 2] = r; buffer[d + 3] = 255;
            }
        }
        var wb = new WriteableBitmap(size, size, 96, 96, PixelFormats.Bgra32, null);
        wb.WritePixels(new Int32Rect(0, 0, size, size), buffer, size * 4, 0);
        wb.Freeze();
        return wb;
    }

    /// <summary>
    /// Multiplies each channel, clamps at 255 and truncates, so 200 × 1.12 gives 224; FromRgb makes
    /// the result opaque.
    /// </summary>
    private static Color Scale(Color color, double factor) =>
        Color.FromRgb((byte)Math.Min(255, color.R * factor), (byte)Math.Min(255, color.G * factor), (byte)Math.Min(255, color.B * factor));
}
