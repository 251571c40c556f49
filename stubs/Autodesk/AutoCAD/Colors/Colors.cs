// Stand-in for the CAD host's API: colors (by layer, by block, index colors of the standard 256-entry palette, true colors) and transparency.
using System;
using Newtonsoft.Json;

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod { ByLayer = 192, ByBlock = 193, ByColor = 194, ByAci = 195, ByPen = 196, Foreground = 197, LayerOff = 198, LayerFrozen = 199, None = 200 }

    public sealed class Color
    {
        [JsonProperty] public ColorMethod ColorMethod { get; private set; } = ColorMethod.ByLayer;
        [JsonProperty] byte R;
        [JsonProperty] byte G;
        [JsonProperty] byte B;
        [JsonProperty] short Index = 256;
        [JsonProperty] public string ColorName { get; private set; } = "";

        Color() { }

        public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex)
        {
            var c = new Color { ColorMethod = colorMethod, Index = colorIndex };
            if (colorMethod == ColorMethod.ByLayer) c.Index = 256;
            else if (colorMethod == ColorMethod.ByBlock) c.Index = 0;
            return c;
        }


        public bool IsByLayer => ColorMethod == ColorMethod.ByLayer;
        public bool IsByBlock => ColorMethod == ColorMethod.ByBlock;
        public short ColorIndex => ColorMethod == ColorMethod.ByAci ? Index : ColorMethod == ColorMethod.ByLayer ? (short)256 : ColorMethod == ColorMethod.ByBlock ? (short)0 : RgbToAci(R, G, B);
        public byte Red => ColorValue.R;
        public byte Green => ColorValue.G;
        public byte Blue => ColorValue.B;

        public System.Drawing.Color ColorValue
        {
            get
            {
                if (ColorMethod == ColorMethod.ByAci) return AciToRgb(Index);
                if (ColorMethod == ColorMethod.ByColor) return System.Drawing.Color.FromArgb(R, G, B);
                return System.Drawing.Color.FromArgb(255, 255, 255);
            }
        }

        public string ColorNameForDisplay
        {
            get
            {
                switch (ColorMethod)
                {
                    case ColorMethod.ByLayer: return "BYLAYER";
                    case ColorMethod.ByBlock: return "BYBLOCK";
                    case ColorMethod.ByAci:
                        string[] names = { "", "red", "yellow", "green", "cyan", "blue", "magenta", "white" };
                        return Index > 0 && Index < 8 ? names[Index] : Index.ToString();
                    case ColorMethod.ByColor: return string.IsNullOrEmpty(ColorName) ? $"{R},{G},{B}" : ColorName;
                    default: return ColorMethod.ToString();
                }
            }
        }

        public override string ToString() => ColorNameForDisplay;

        /// <summary>The standard 256-entry index palette: 1-9 named colors, 10-249 hue rings (24 hues x 5 shades x full/half saturation), 250-255 grays.</summary>
        internal static System.Drawing.Color AciToRgb(int index)
        {
            switch (index)
            {
                case 1: return System.Drawing.Color.FromArgb(255, 0, 0);
                case 2: return System.Drawing.Color.FromArgb(255, 255, 0);
                case 3: return System.Drawing.Color.FromArgb(0, 255, 0);
                case 4: return System.Drawing.Color.FromArgb(0, 255, 255);
                case 5: return System.Drawing.Color.FromArgb(0, 0, 255);
                case 6: return System.Drawing.Color.FromArgb(255, 0, 255);
                case 8: return System.Drawing.Color.FromArgb(128, 128, 128);
                case 9: return System.Drawing.Color.FromArgb(192, 192, 192);
            }
            if (index >= 250 && index <= 255) { int g = 51 + (int)Math.Round((index - 250) * 40.8); return System.Drawing.Color.FromArgb(g, g, g); }
            if (index < 10 || index > 249) return System.Drawing.Color.FromArgb(255, 255, 255);
            double hue = (index / 10 - 1) * 15.0;
            int k = index % 10;
            double[] levels = { 255, 204, 153, 127, 76 };
            double v = levels[k / 2] / 255.0, s = k % 2 == 0 ? 1.0 : 0.5;
            double c = v * s, x = c * (1 - Math.Abs(hue / 60 % 2 - 1)), m = v - c;
            double r, gg, b;
            if (hue < 60) { r = c; gg = x; b = 0; } else if (hue < 120) { r = x; gg = c; b = 0; } else if (hue < 180) { r = 0; gg = c; b = x; }
            else if (hue < 240) { r = 0; gg = x; b = c; } else if (hue < 300) { r = x; gg = 0; b = c; } else { r = c; gg = 0; b = x; }
            return System.Drawing.Color.FromArgb((int)Math.Round((r + m) * 255), (int)Math.Round((gg + m) * 255), (int)Math.Round((b + m) * 255));
        }

        static short RgbToAci(byte r, byte g, byte b)
        {
            short best = 7; double bestD = double.MaxValue;
            for (short i = 1; i < 256; i++)
            {
                var c = AciToRgb(i);
                double d = (c.R - r) * (c.R - r) + (c.G - g) * (c.G - g) + (c.B - b) * (c.B - b);
                if (d < bestD) { bestD = d; best = i; }
            }
            return best;
        }
    }

    public enum TransparencyMethod { ByLayer = 0, ByBlock = 1, ByAlpha = 2, ErrorValue = 3 }

    /// <summary>
    /// Unlike the host's Transparency, which has constructors taking an alpha byte or a
    /// TransparencyMethod, this struct has none. Outside deserialization, code can only get the
    /// default value, ByLayer with Alpha 0.
    /// </summary>
    public struct Transparency
    {
        [JsonProperty] public TransparencyMethod TransparencyMethod { get; private set; }
        [JsonProperty] public byte Alpha { get; private set; }
        public bool IsByAlpha => TransparencyMethod == TransparencyMethod.ByAlpha;
        public bool IsByLayer => TransparencyMethod == TransparencyMethod.ByLayer;
        public bool IsByBlock => TransparencyMethod == TransparencyMethod.ByBlock;
        public bool IsSolid => IsByAlpha && Alpha == 255;
    }
}
