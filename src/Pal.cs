/*
 * Holds the fixed colours of the setup screens as Color values, most of them opaque and two of
 * them partly transparent black. Hex builds an opaque colour from a 0xRRGGBB integer, Mix blends
 * two colours and Alpha makes a colour partly transparent. The fields are built through Hex when
 * the class is first used.
 */
using System;
using System.Drawing;

// The colours the setup screens use.
static class Pal
{
	/// <summary>
	/// Each channel is shifted down and masked to one byte, so 0xFFD100 gives red 255, green 209
	/// and blue 0. Bits above the low 24 are ignored, and alpha is always 255.
	/// </summary>
	public static Color Hex(int rgb) { return Color.FromArgb(255, (rgb >> 16) & 255, (rgb >> 8) & 255, rgb & 255); }
	/// <summary>
	/// Here t weights a and 1 - t weights b, so t = 1 gives a and t = 0 gives b. White and Grey at
	/// 0.5 give 191.5 per channel, which Math.Round rounds to even as 192. The alpha of both inputs
	/// is dropped, and a t outside 0 to 1 can push a channel past 0 or 255, which FromArgb rejects
	/// with an exception.
	/// </summary>
	public static Color Mix(Color a, Color b, float t)
	{
		return Color.FromArgb(255, (int)Math.Round(a.R * t + b.R * (1 - t)), (int)Math.Round(a.G * t + b.G * (1 - t)), (int)Math.Round(a.B * t + b.B * (1 - t)));
	}
	/// <summary>
	/// Here a runs from 0, transparent, to 1, opaque; 0.5 gives 127.5, which rounds to even as 128,
	/// and values outside 0 to 1 make FromArgb throw.
	/// </summary>
	public static Color Alpha(Color c, float a) { return Color.FromArgb((int)Math.Round(255 * a), c.R, c.G, c.B); }

	public static readonly Color Gold = Hex(0xFFD100);
	public static readonly Color White = Hex(0xFFFFFF);
	public static readonly Color Grey = Hex(0x808080);
	public static readonly Color DGold = Hex(0xC9A326);

	public static readonly Color Line = Hex(0xB8923F);
	public static readonly Color Bronze = Hex(0x8F6C25);
	public static readonly Color Rail = Hex(0x342F2A);
	public static readonly Color Body = Hex(0x1A1816);
	public static readonly Color Inset = Hex(0x080808);
	public static readonly Color InsetLine = Hex(0x7D786D);
	public static readonly Color BoxLine = Hex(0x6D6A63);
	/// <summary>
	/// Black at alpha 115 of 255, so what lies beneath shows through; TileFill is the same black at
	/// 102.
	/// </summary>
	public static readonly Color BoxFill = Color.FromArgb(115, 0, 0, 0);
	public static readonly Color TileFill = Color.FromArgb(102, 0, 0, 0);
	public static readonly Color TileLine = Hex(0x4D4D4D);
	public static readonly Color PicFill = Hex(0x060606);
	public static readonly Color PicLine = Hex(0x3A3632);
	public static readonly Color PinFill = Hex(0x1B1508);
	public static readonly Color Green = Hex(0x2BE22B);
	public static readonly Color Arrow = Hex(0x3FD03F);
	public static readonly Color Off = Hex(0x5A5A5A);
	public static readonly Color Amber = Hex(0xE9A23B);
	public static readonly Color Red = Hex(0xE0503A);
	public static readonly Color Trough = Hex(0x2A2826);
	public static readonly Color BtnRing = Hex(0x1A0403);
	public static readonly Color BtnOuter = Hex(0x5A4A2A);
	public static readonly Color BtnText = Hex(0x8A8A8A);
	public static readonly Color CloseRing = Hex(0xC79A3A);
	public static readonly Color[] BronzeLight = { Hex(0x6C4E21), Hex(0x93754E), Hex(0x7D654C) };
	public static readonly Color[] BronzeDark = { Hex(0x3D270A), Hex(0x4A2C04), Hex(0x4A2F0C) };
	public static readonly Color Wood = Hex(0x1F0F03);
	public static readonly Color WoodHi = Hex(0x2C1607);
	public static readonly Color MetalHi = Hex(0xB59A63);
	public static readonly Color MetalMid = Hex(0x7A6440);
	public static readonly Color MetalLo = Hex(0x3E321F);
	public static readonly Color[] BtnFace = { Hex(0x780000), Hex(0x690000), Hex(0x420000) };
	public static readonly Color SteelHi = Hex(0x514F50);
	public static readonly Color Steel = Hex(0x4C4B4C);
	public static readonly Color SteelLo = Hex(0x3A3939);
	public static readonly Color[] MarkRing = { Hex(0x9E7043), Hex(0x744E26), Hex(0x533412), Hex(0x43290F), Hex(0x3F2915) };
}
