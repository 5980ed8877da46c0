/*
 * Models a player's villager look, packs it into a short tag on the player ID, and paints it onto
 * the villager mesh. Rgb handles hex and HSV conversion. ColorChoice and Appearance are immutable
 * values whose indices are checked through Catalog, which holds the palettes, option names and
 * index arithmetic. AppearanceCodec writes and reads the "#rk=" tag and still reads an older
 * "#hair=" tag. AppearanceService keeps the local look in memory and changes it only through
 * SetLocal. FlushPending later applies it, saves it and rebroadcasts it once short unscaled-time
 * delays have passed.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Fusion;
using HarmonyLib;
using ReLoupKing.Compat;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ReLoupKing;

/// <summary>
/// Immutable color with one byte per channel. Equality compares all three channels, and the hash is
/// the packed 0xRRGGBB value.
/// </summary>
public readonly struct Rgb : IEquatable<Rgb>
{
	public readonly byte R;

	public readonly byte G;

	public readonly byte B;

	public Rgb(byte r, byte g, byte b)
	{
		R = r;
		G = g;
		B = b;
	}

	/// <summary>
	/// Accepts exactly six hex digits after trimming whitespace and one optional leading '#'; for
	/// example " #FF8000" gives (255,128,0). Null, any other length, or non-hex characters return
	/// false and leave color as the default black.
	/// </summary>
	public static bool TryParseHex(string? text, out Rgb color)
	{
		color = default(Rgb);
		if (text == null)
		{
			return false;
		}
		string hex = text.Trim();
		if (hex.Length > 0 && hex[0] == '#')
		{
			hex = hex.Substring(1);
		}
		if (hex.Length != 6)
		{
			return false;
		}
		if (!uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var rgb))
		{
			return false;
		}
		// Each byte cast keeps only the low eight bits of the shifted value, so 0xFF8000 >> 8 =
		// 0xFF80 becomes 0x80.
		color = new Rgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
		return true;
	}

	public string ToHex()
	{
		// Uppercase with no '#' prefix; ToString adds the '#'.
		return $"{R:X2}{G:X2}{B:X2}";
	}

	/// <summary>
	/// Six-sector HSV to RGB conversion. All inputs are pinned to [0,1], and a hue of exactly 1
	/// wraps to 0 so it lands in sector 0 instead of a seventh sector.
	/// </summary>
	public static Rgb FromHsv(float h, float s, float v)
	{
		h = Clamp01(h);
		if (h >= 1f)
		{
			h = 0f;
		}
		s = Clamp01(s);
		v = Clamp01(v);
		// With zero saturation the result is a grey of brightness v, whatever the hue.
		if (s <= 0f)
		{
			byte grey = ToByte(v);
			return new Rgb(grey, grey, grey);
		}
		// Example: h=0.25 gives scaled 1.5, sector 1 and fraction 0.5. With s=v=1, falling is 0.5,
		// so the result is red 128, green 255, blue 0.
		float scaled = h * 6f;
		int sector = (int)Math.Floor(scaled);
		float fraction = scaled - sector;
		float low = v * (1f - s);
		float falling = v * (1f - s * fraction);
		float rising = v * (1f - s * (1f - fraction));
		float red;
		float green;
		float blue;
		// Because h stays below 1, sector runs from 0 to 5, and the default branch handles sector
		// 5.
		switch (sector % 6)
		{
		case 0:
			red = v;
			green = rising;
			blue = low;
			break;
		case 1:
			red = falling;
			green = v;
			blue = low;
			break;
		case 2:
			red = low;
			green = v;
			blue = rising;
			break;
		case 3:
			red = low;
			green = falling;
			blue = v;
			break;
		case 4:
			red = rising;
			green = low;
			blue = v;
			break;
		default:
			red = v;
			green = low;
			blue = falling;
			break;
		}
		return new Rgb(ToByte(red), ToByte(green), ToByte(blue));
	}

	/// <summary>
	/// Inverse of FromHsv, with all outputs in [0,1]. Greys (delta 0) report hue 0, and black
	/// reports saturation 0. A round trip can differ slightly because FromHsv rounds each channel
	/// to a byte.
	/// </summary>
	public void ToHsv(out float h, out float s, out float v)
	{
		float r = R / 255f;
		float g = G / 255f;
		float b = B / 255f;
		float max = Math.Max(r, Math.Max(g, b));
		float min = Math.Min(r, Math.Min(g, b));
		float delta = max - min;
		v = max;
		s = ((max > 0f) ? (delta / max) : 0f);
		if (delta <= 0f)
		{
			h = 0f;
			return;
		}
		// When channels tie for the maximum, red is checked before green and green before blue.
		// The +6 keeps the red sector's hue positive: (255,0,128) gives (0-0.502)/1+6 = 5.498,
		// then /6 = 0.916.
		if (max == r)
		{
			h = (g - b) / delta + ((g < b) ? 6f : 0f);
		}
		else if (max == g)
		{
			h = (b - r) / delta + 2f;
		}
		else
		{
			h = (r - g) / delta + 4f;
		}
		h /= 6f;
		// Wraps float results that land just outside [0,1) back into range.
		if (h < 0f)
		{
			h += 1f;
		}
		else if (h >= 1f)
		{
			h -= 1f;
		}
	}

	/// <summary>
	/// Values below 0 become 0 and values above 1 become 1; values in range pass through.
	/// </summary>
	private static float Clamp01(float value)
	{
		if (!(value < 0f))
		{
			if (!(value > 1f))
			{
				return value;
			}
			return 1f;
		}
		return 0f;
	}

	private static byte ToByte(float channel)
	{
		// Math.Round defaults to rounding halves to even, so 0.5*255 = 127.5 becomes 128.
		return (byte)Math.Round(Clamp01(channel) * 255f);
	}

	/// <summary>
	/// Packs the channels into the low 24 bits as 0xRRGGBB, so the result is never negative.
	/// </summary>
	public int ToInt()
	{
		return (R << 16) | (G << 8) | B;
	}

	/// <summary>
	/// Bits above the low 24 are dropped by the byte casts.
	/// </summary>
	public static Rgb FromInt(int rgb)
	{
		return new Rgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
	}

	public bool Equals(Rgb other)
	{
		if (R == other.R && G == other.G)
		{
			return B == other.B;
		}
		return false;
	}

	public override bool Equals(object? obj)
	{
		if (obj is Rgb other)
		{
			return Equals(other);
		}
		return false;
	}

	public override int GetHashCode()
	{
		return ToInt();
	}

	public override string ToString()
	{
		return "#" + ToHex();
	}
}
/// <summary>
/// A layer's color is either a palette index (Preset &gt;= 0, with Color copied from that entry) or
/// a free color (Preset -1). Equality compares both fields, so a custom color that matches a
/// palette entry is still not equal to that preset.
/// </summary>
public readonly struct ColorChoice : IEquatable<ColorChoice>
{
	/// <summary>
	/// Index dans la palette de la couche, ou negatif si la couleur est libre.
	/// </summary>
	public readonly int Preset;

	/// <summary>
	/// Couleur effectivement appliquee, meme issue d'une entree de palette.
	/// </summary>
	public readonly Rgb Color;

	public bool IsCustom => Preset < 0;

	/// <summary>
	/// La couleur par defaut pour cette couche : l'index de palette 0.
	/// </summary>
	public bool IsDefault => Preset == 0;

	private ColorChoice(int preset, Rgb color)
	{
		Preset = preset;
		Color = color;
	}

	/// <summary>
	/// Out-of-range indices, negatives included, fall back to entry 0 through Catalog.Clamp.
	/// Catalog.Palette throws for an option slot.
	/// </summary>
	public static ColorChoice FromPreset(Slot slot, int index)
	{
		Rgb[] palette = Catalog.Palette(slot);
		index = Catalog.Clamp(index, palette.Length);
		return new ColorChoice(index, palette[index]);
	}

	public static ColorChoice FromCustom(Rgb color)
	{
		return new ColorChoice(-1, color);
	}

	public bool Equals(ColorChoice other)
	{
		if (Preset == other.Preset)
		{
			return Color.Equals(other.Color);
		}
		return false;
	}

	public override bool Equals(object? obj)
	{
		if (obj is ColorChoice other)
		{
			return Equals(other);
		}
		return false;
	}

	public override int GetHashCode()
	{
		return Preset * 397 ^ Color.GetHashCode();
	}
}
/// <summary>
/// The whole look as one value; every change returns a new copy through a With* method. The
/// constructor re-clamps Style and PantsCut, so out-of-range option indices become 0, while color
/// choices are stored as given.
/// </summary>
public readonly struct Appearance : IEquatable<Appearance>
{
	/// <summary>
	/// Index des styles de cheveux (ici deux coiffures).
	/// </summary>
	public readonly int Style;

	/// <summary>Index des coupes de pantalon (Pantalon, Short).</summary>
	public readonly int PantsCut;

	public readonly ColorChoice Hair;

	public readonly ColorChoice Skin;

	public readonly ColorChoice Pants;

	public readonly ColorChoice Boots;

	public Appearance(int style, int pantsCut, ColorChoice hair, ColorChoice skin, ColorChoice pants, ColorChoice boots)
	{
		Style = Catalog.Clamp(style, Catalog.Options(Slot.Style).Length);
		PantsCut = Catalog.Clamp(pantsCut, Catalog.Options(Slot.PantsCut).Length);
		Hair = hair;
		Skin = skin;
		Pants = pants;
		Boots = boots;
	}

	/// <summary>
	/// Couleurs du jeu : chaque couche sur son index de palette 0.
	/// </summary>
	public static Appearance Default => new Appearance(0, 0, ColorChoice.FromPreset(Slot.Hair, 0), ColorChoice.FromPreset(Slot.Skin, 0), ColorChoice.FromPreset(Slot.Pants, 0), ColorChoice.FromPreset(Slot.Boots, 0));

	/// <summary>
	/// Index 1 of the pants-cut options is the shorts entry; Catalog.Label uses this to name the
	/// pants slot.
	/// </summary>
	public bool IsShorts => PantsCut == 1;

	public int GetOption(Slot slot)
	{
		switch (slot)
		{
		case Slot.Style:
			return Style;
		case Slot.PantsCut:
			return PantsCut;
		default:
			// Color slots throw here; callers in this file test Catalog.IsColor before choosing
			// between GetOption and GetColor.
			throw new ArgumentException($"{slot} is not an option slot");
		}
	}

	public ColorChoice GetColor(Slot slot)
	{
		switch (slot)
		{
		case Slot.Hair:
			return Hair;
		case Slot.Skin:
			return Skin;
		case Slot.Pants:
			return Pants;
		case Slot.Boots:
			return Boots;
		default:
			throw new ArgumentException($"{slot} is not a color slot");
		}
	}

	public Appearance WithOption(Slot slot, int value)
	{
		// Any slot other than Style or PantsCut returns an equal copy.
		return new Appearance((slot == Slot.Style) ? value : Style, (slot == Slot.PantsCut) ? value : PantsCut, Hair, Skin, Pants, Boots);
	}

	/// <summary>
	/// Option slots reset to index 0, and color slots reset to palette entry 0.
	/// </summary>
	public Appearance WithDefault(Slot slot)
	{
		if (!Catalog.IsColor(slot))
		{
			return WithOption(slot, 0);
		}
		return WithColor(slot, ColorChoice.FromPreset(slot, 0));
	}

	public Appearance WithColor(Slot slot, ColorChoice value)
	{
		// A non-color slot returns an equal copy.
		return new Appearance(Style, PantsCut, (slot == Slot.Hair) ? value : Hair, (slot == Slot.Skin) ? value : Skin, (slot == Slot.Pants) ? value : Pants, (slot == Slot.Boots) ? value : Boots);
	}

	public bool Equals(Appearance o)
	{
		if (Style == o.Style && PantsCut == o.PantsCut && Hair.Equals(o.Hair) && Skin.Equals(o.Skin) && Pants.Equals(o.Pants))
		{
			return Boots.Equals(o.Boots);
		}
		return false;
	}

	public override bool Equals(object? obj)
	{
		if (obj is Appearance other)
		{
			return Equals(other);
		}
		return false;
	}

	public override int GetHashCode()
	{
		return ((((Style * 31 + PantsCut) * 31 + Hair.GetHashCode()) * 31 + Skin.GetHashCode()) * 31 + Pants.GetHashCode()) * 31 + Boots.GetHashCode();
	}

	public override string ToString()
	{
		// Indexes the option names directly, which relies on the constructor clamp to keep Style
		// and PantsCut in range.
		return "style=" + Catalog.Options(Slot.Style)[Style] + " hair=" + Describe(Hair) + " skin=" + Describe(Skin) + " cut=" + Catalog.Options(Slot.PantsCut)[PantsCut] + " pants=" + Describe(Pants) + " boots=" + Describe(Boots);
	}

	private static string Describe(ColorChoice c)
	{
		if (!c.IsCustom)
		{
			return $"preset {c.Preset}";
		}
		return c.Color.ToString();
	}
}
/// <summary>
/// Fixed tables for the customizer: French display names for the two option slots, a 20-entry
/// palette for each color slot, and helpers for labels and index arithmetic. Entry 0 of each table
/// is the value Appearance.Default uses.
/// </summary>
public static class Catalog
{
	/// <summary>
	/// Enum.GetValues returns the values sorted by underlying value. Both the codec's field order
	/// and NextSlot's stepping follow this array.
	/// </summary>
	public static readonly Slot[] Slots = (Slot[])Enum.GetValues(typeof(Slot));

	private static readonly string[] StyleNames = new string[2] { "Classique", "Mi-longue" };

	private static readonly string[] PantsCutNames = new string[2] { "Pantalon", "Short" };

	/// <summary>Palette capillaire : teintes naturelles et cheveux blancs, puis couleurs vives.</summary>
	private static readonly Rgb[] HairPalette = new Rgb[20]
	{
		new Rgb(90, 68, 40), new Rgb(240, 210, 110), new Rgb(40, 40, 45), new Rgb(210, 85, 30), new Rgb(225, 225, 235), new Rgb(210, 35, 45), new Rgb(45, 95, 225), new Rgb(40, 195, 80), new Rgb(245, 95, 175), new Rgb(165, 55, 225),
		new Rgb(45, 225, 225), new Rgb(245, 135, 35), new Rgb(60, 42, 30), new Rgb(140, 75, 40), new Rgb(205, 190, 160), new Rgb(235, 150, 115), new Rgb(120, 25, 50), new Rgb(195, 160, 230), new Rgb(110, 225, 170), new Rgb(115, 120, 130)
	};

	/// <summary>
	/// Palette peau : teintes claires a sombres, puis teintes de fantaisie.
	/// </summary>
	private static readonly Rgb[] SkinPalette = new Rgb[20]
	{
		new Rgb(245, 215, 195), new Rgb(250, 225, 205), new Rgb(240, 205, 180), new Rgb(230, 195, 165), new Rgb(225, 185, 150), new Rgb(215, 175, 140), new Rgb(200, 160, 125), new Rgb(185, 145, 110), new Rgb(165, 125, 95), new Rgb(145, 105, 80),
		new Rgb(120, 85, 60), new Rgb(85, 60, 45), new Rgb(255, 240, 235), new Rgb(235, 190, 185), new Rgb(205, 205, 215), new Rgb(210, 120, 110), new Rgb(160, 170, 175), new Rgb(145, 185, 140), new Rgb(140, 170, 205), new Rgb(75, 75, 90)
	};

	/// <summary>Palette du pantalon et du short.</summary>
	private static readonly Rgb[] PantsPalette = new Rgb[20]
	{
		new Rgb(95, 78, 62), new Rgb(45, 45, 48), new Rgb(25, 25, 28), new Rgb(50, 85, 55), new Rgb(40, 55, 95), new Rgb(45, 95, 185), new Rgb(135, 40, 48), new Rgb(200, 45, 45), new Rgb(85, 95, 50), new Rgb(195, 150, 45),
		new Rgb(180, 150, 115), new Rgb(220, 215, 205), new Rgb(240, 240, 245), new Rgb(115, 120, 130), new Rgb(195, 95, 40), new Rgb(125, 50, 155), new Rgb(225, 120, 150), new Rgb(40, 160, 165), new Rgb(235, 195, 55), new Rgb(60, 42, 32)
	};

	/// <summary>Palette des bottes.</summary>
	private static readonly Rgb[] BootsPalette = new Rgb[20]
	{
		new Rgb(95, 60, 45), new Rgb(65, 42, 32), new Rgb(28, 28, 30), new Rgb(55, 55, 58), new Rgb(165, 125, 85), new Rgb(125, 45, 38), new Rgb(185, 40, 45), new Rgb(45, 75, 50), new Rgb(40, 65, 145), new Rgb(30, 42, 75),
		new Rgb(190, 145, 65), new Rgb(125, 130, 135), new Rgb(235, 235, 240), new Rgb(215, 155, 45), new Rgb(95, 35, 75), new Rgb(120, 55, 165), new Rgb(75, 85, 50), new Rgb(45, 165, 175), new Rgb(225, 75, 140), new Rgb(205, 185, 150)
	};

	/// <summary>
	/// Every slot except Style and PantsCut counts as a color slot.
	/// </summary>
	public static bool IsColor(Slot slot)
	{
		if (slot != Slot.Style)
		{
			return slot != Slot.PantsCut;
		}
		return false;
	}

	public static Rgb[] Palette(Slot slot)
	{
		switch (slot)
		{
		case Slot.Hair:
			return HairPalette;
		case Slot.Skin:
			return SkinPalette;
		case Slot.Pants:
			return PantsPalette;
		case Slot.Boots:
			return BootsPalette;
		default:
			throw new ArgumentException($"{slot} has no palette");
		}
	}

	public static string[] Options(Slot slot)
	{
		switch (slot)
		{
		case Slot.Style:
			return StyleNames;
		case Slot.PantsCut:
			return PantsCutNames;
		default:
			throw new ArgumentException($"{slot} has no options");
		}
	}

	public static int Count(Slot slot)
	{
		if (IsColor(slot))
		{
			return Palette(slot).Length;
		}
		return Options(slot).Length;
	}

	public static string Label(Slot slot, Appearance appearance)
	{
		return slot switch
		{
			Slot.Style => "Coiffure", 
			Slot.Hair => "Cheveux", 
			Slot.Skin => "Peau", 
			Slot.PantsCut => "Jambes", 
			Slot.Pants => appearance.IsShorts ? "Short" : "Pantalon", 
			Slot.Boots => "Bottes", 
			_ => slot.ToString(), 
		};
	}

	/// <summary>
	/// Out-of-range indices become 0 rather than the nearest bound, so Clamp(25, 20) is 0.
	/// </summary>
	public static int Clamp(int index, int count)
	{
		if (index < 0 || index >= count)
		{
			return 0;
		}
		return index;
	}

	/// <summary>
	/// Keeps the result non-negative for negative deltas: Wrap(0, -1, 20) = ((-1 % 20) + 20) % 20 =
	/// 19. A count of zero throws DivideByZeroException.
	/// </summary>
	public static int Wrap(int index, int delta, int count)
	{
		return ((index + delta) % count + count) % count;
	}
}
public static class AppearanceCodec
{
	/// <summary>
	/// Longueur maximale d'un identifiant portant l'apparence.
	/// </summary>
	public const int MaxIdLength = 64;

	private const string Tag = "#rk=";

	/// <summary>
	/// Matches the tag and any following run of base64url characters, so stripping removes the
	/// whole payload even when that payload would not decode.
	/// </summary>
	private static readonly Regex TagRegex = new Regex("#rk=[0-9A-Za-z_\\-]*", RegexOptions.Compiled);

	/// <summary>
	/// Older format: "#hair=H" followed by six hex digits, or "#hair=" followed by a decimal
	/// palette index.
	/// </summary>
	private static readonly Regex LegacyHairRegex = new Regex("#hair=(?:H([0-9a-fA-F]{6})|(\\d+))", RegexOptions.Compiled);

	/// <summary>
	/// One character per palette index. The characters are digits and lowercase letters only, so
	/// the uppercase 'X' marker cannot be read as a preset.
	/// </summary>
	private const string PresetDigits = "0123456789abcdefghijklmnopqrstuvwxyz";

	/// <summary>
	/// Base64url alphabet; four characters hold the 24 bits of a custom color.
	/// </summary>
	private const string Base64Url = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_";

	private const char CustomMarker = 'X';

	/// <summary>
	/// Removes every new and legacy tag, so encoding an ID that is already tagged does not stack
	/// tags.
	/// </summary>
	public static string StripTags(string? id)
	{
		if (string.IsNullOrEmpty(id))
		{
			return string.Empty;
		}
		return LegacyHairRegex.Replace(TagRegex.Replace(id, string.Empty), string.Empty);
	}

	/// <summary>
	/// Output is the ID without tags, then the tag, one options digit, and for each color slot in
	/// Catalog.Slots order either one preset character or 'X' plus four base64url characters. The
	/// default look adds nothing. A custom 0xFF8000 is written "X_4AA", from the 6-bit groups 63,
	/// 56, 0, 0.
	/// </summary>
	public static string Encode(string? id, Appearance appearance)
	{
		string untagged = StripTags(id);
		if (appearance.Equals(Appearance.Default))
		{
			return untagged;
		}
		StringBuilder stringBuilder = new StringBuilder(untagged, untagged.Length + 32);
		stringBuilder.Append(Tag);
		// Packs Style*2+PantsCut into one decimal digit; style 1 with shorts gives '3'.
		// DecodePayload undoes this with %2 and /2.
		stringBuilder.Append((char)('0' + appearance.PantsCut + 2 * appearance.Style));
		Slot[] slots = Catalog.Slots;
		foreach (Slot slot in slots)
		{
			if (!Catalog.IsColor(slot))
			{
				continue;
			}
			ColorChoice color = appearance.GetColor(slot);
			if (color.IsCustom)
			{
				int rgb = color.Color.ToInt();
				stringBuilder.Append(CustomMarker);
				// Four 6-bit groups read from bit 18 downward cover exactly 24 bits.
				for (int shift = 18; shift >= 0; shift -= 6)
				{
					stringBuilder.Append(Base64Url[(rgb >> shift) & 0x3F]);
				}
			}
			else
			{
				stringBuilder.Append(PresetDigits[color.Preset]);
			}
		}
		return stringBuilder.ToString();
	}

	/// <summary>
	/// Returns null for an empty ID, for an ID with no tag, or for a malformed payload. A new-style
	/// tag wins over a legacy one, and only the first "#rk=" match is read. A legacy tag gives the
	/// default look with only the hair changed.
	/// </summary>
	public static Appearance? Decode(string? id)
	{
		if (string.IsNullOrEmpty(id))
		{
			return null;
		}
		Match match = TagRegex.Match(id);
		if (match.Success)
		{
			return DecodePayload(match.Value.Substring(Tag.Length));
		}
		Match legacyMatch = LegacyHairRegex.Match(id);
		if (!legacyMatch.Success)
		{
			return null;
		}
		ColorChoice hair;
		Rgb color;
		if (legacyMatch.Groups[1].Success && Rgb.TryParseHex(legacyMatch.Groups[1].Value, out color))
		{
			hair = ColorChoice.FromCustom(color);
		}
		else
		{
			// A decimal index too large for int returns null. An index that fits but has no
			// palette entry becomes preset 0 through FromPreset's clamp.
			if (!int.TryParse(legacyMatch.Groups[2].Value, out var preset))
			{
				return null;
			}
			hair = ColorChoice.FromPreset(Slot.Hair, preset);
		}
		return Appearance.Default.WithColor(Slot.Hair, hair);
	}

	/// <summary>
	/// Reads the options digit, then one color per color slot in Catalog.Slots order, and rejects
	/// trailing characters. Any short or invalid field rejects the whole payload, so a look is
	/// never half applied.
	/// </summary>
	private static Appearance? DecodePayload(string payload)
	{
		int pos = 0;
		if (!TryReadDigit(payload, ref pos, out var options))
		{
			return null;
		}
		// Any digit 0-9 is accepted. A Style index past the option list is reset to 0 by the
		// Appearance constructor: '9' gives shorts and style 4, which becomes 0.
		Appearance appearance = Appearance.Default.WithOption(Slot.PantsCut, options % 2).WithOption(Slot.Style, options / 2);
		Slot[] slots = Catalog.Slots;
		foreach (Slot slot in slots)
		{
			if (Catalog.IsColor(slot))
			{
				if (!TryReadColor(payload, ref pos, slot, out var color))
				{
					return null;
				}
				appearance = appearance.WithColor(slot, color);
			}
		}
		if (pos != payload.Length)
		{
			return null;
		}
		return appearance;
	}

	private static bool TryReadDigit(string s, ref int pos, out int value)
	{
		value = 0;
		if (pos >= s.Length || s[pos] < '0' || s[pos] > '9')
		{
			return false;
		}
		value = s[pos++] - '0';
		return true;
	}

	private static bool TryReadColor(string s, ref int pos, Slot slot, out ColorChoice color)
	{
		color = default(ColorChoice);
		if (pos >= s.Length)
		{
			return false;
		}
		if (s[pos] == CustomMarker)
		{
			// Needs the marker plus four alphabet characters.
			if (pos + 5 > s.Length)
			{
				return false;
			}
			int rgb = 0;
			for (int i = 1; i <= 4; i++)
			{
				int digit = Base64Url.IndexOf(s[pos + i]);
				if (digit < 0)
				{
					return false;
				}
				// Four 6-bit digits fill exactly 24 bits, so rgb stays within 0xFFFFFF.
				rgb = (rgb << 6) | digit;
			}
			pos += 5;
			color = ColorChoice.FromCustom(Rgb.FromInt(rgb));
			return true;
		}
		int index = PresetDigits.IndexOf(s[pos]);
		// On this path, indices past this slot's palette are rejected, whereas the legacy hair
		// path clamps them to 0.
		if (index < 0 || index >= Catalog.Palette(slot).Length)
		{
			return false;
		}
		pos++;
		color = ColorChoice.FromPreset(slot, index);
		return true;
	}
}
/// <summary>
/// Owns the local player's look and pushes it to renderers and the network. Edits go through
/// SetLocal, which caches the value and sets two deadlines. FlushPending repaints the local player
/// after the short deadline and, after the longer one, saves and rebroadcasts the player data.
/// Other players' looks are read back from their IDs, which TagLocalId tags for the local player.
/// </summary>
public static class AppearanceService
{
	private const float ApplyDelay = 0.1f;

	private const float SyncDelay = 0.4f;

	/// <summary>
	/// Private PlayerController members reached by reflection. A null field makes
	/// GetVillagerRenderer return null; a null method makes Broadcast throw, and the exception is
	/// caught and logged.
	/// </summary>
	private static readonly FieldInfo VillagerRendererField = AccessTools.Field(typeof(PlayerController), "villagerMeshRenderer");

	private static readonly MethodInfo RpcDefinePlayerData = AccessTools.Method(typeof(PlayerController), "Rpc_DefinePlayerData", new Type[1] { typeof(NetworkPlayerData) });

	/// <summary>
	/// Loaded from SavedAppearance on the first read of Local; later reads use this cached value.
	/// </summary>
	private static Appearance? _local;

	/// <summary>
	/// A value of -1 means no repaint is pending; _syncAt uses the same convention for save and
	/// broadcast.
	/// </summary>
	private static float _applyAt = -1f;

	private static float _syncAt = -1f;

	private static bool _longIdWarned;

	/// <summary>
	/// Onglet de couleur de la boite d'apparence.
	/// </summary>
	public static Slot ActiveSlot { get; internal set; } = Slot.Hair;

	public static Appearance Local => _local ??= SavedAppearance.Load();

	/// <summary>
	/// Apparence d'un joueur : la notre d'apres les preferences sauvegardees,
	/// celle des autres d'apres le code lu sur son identifiant.
	/// </summary>
	public static Appearance Resolve(PlayerController player)
	{
		// The player with input authority uses the in-memory look instead of decoding its own ID.
		if (player.HasInputAuthority)
		{
			return Local;
		}
		Appearance? appearance = AppearanceCodec.Decode(player.PlayerData.ID.ToString());
		if (!appearance.HasValue)
		{
			return Appearance.Default;
		}
		return appearance.Value;
	}

	public static bool ShowsWolfModel(PlayerController player)
	{
		if (player.IsWolf)
		{
			return true;
		}
		return player.IsWolfMeshEnabled();
	}

	public static SkinnedMeshRenderer? GetVillagerRenderer(PlayerController player)
	{
		// Unity's overloaded != also treats destroyed objects as null.
		if (!(player != null))
		{
			return null;
		}
		return VillagerRendererField?.GetValue(player) as SkinnedMeshRenderer;
	}

	/// <summary>
	/// Applique le style et la teinte sur le modele villageois. Sans <paramref name="appearance"/>,
	/// retrouve l'apparence depuis l'identite affichee du joueur.
	/// </summary>
	public static void Apply(PlayerController player, Appearance? appearance = null, int outfitIndex = -1)
	{
		// Does nothing while the wolf model shows. Any exception below is logged, not rethrown.
		if (player == null || ShowsWolfModel(player))
		{
			return;
		}
		try
		{
			SkinnedMeshRenderer villagerRenderer = GetVillagerRenderer(player);
			if (villagerRenderer == null)
			{
				return;
			}
			Material material = villagerRenderer.material;
			if (material == null)
			{
				return;
			}
			// Without an explicit look, the look and outfit come from the identity
			// LycansNewRolesCompat reports as shown, which can be another player; an explicit look
			// keeps this player.
			PlayerController shown = ((!appearance.HasValue) ? LycansNewRolesCompat.ShownIdentity(player) : player);
			Appearance look = appearance ?? Resolve(shown);
			if (outfitIndex < 0)
			{
				outfitIndex = LycansNewRolesCompat.GetOutfitIndex(shown);
			}
			Hairstyles.Apply(villagerRenderer, look.Style, look.Hair.Color);
			// If the outfit texture is unavailable, the base of the current main texture is tinted
			// instead.
			Texture baseTexture = GetOutfitTexture(outfitIndex) ?? TextureTinter.BaseOf(material.mainTexture);
			Texture tinted = TextureTinter.Get(villagerRenderer, baseTexture, look);
			// Assigns and logs only when the texture actually changes, so repeated calls stay
			// quiet.
			if (tinted != null && material.mainTexture != tinted)
			{
				material.mainTexture = tinted;
				Plugin.Logger.LogInfo($"[Appearance] {player.Ref} (outfit {outfitIndex}): {look}");
			}
		}
		catch (Exception ex)
		{
			Plugin.Logger.LogError($"Error applying appearance to {player.Ref}: {ex}");
		}
	}

	/// <summary>
	/// Applique l'apparence donnee : style et couleur, la ou le modele est deja connu.
	/// </summary>
	public static void ApplyTexture(SkinnedMeshRenderer renderer, Appearance a, int outfitIndex)
	{
		// Skips Apply's wolf check and identity lookup; the outfit texture is passed to the tinter
		// as returned, even if it is null.
		Hairstyles.Apply(renderer, a.Style, a.Hair.Color);
		Material material = renderer.material;
		Texture texture = TextureTinter.Get(renderer, GetOutfitTexture(outfitIndex), a);
		if (material != null && texture != null)
		{
			material.mainTexture = texture;
		}
	}

	public static void ApplyAll()
	{
		// FindObjectsOfType returns only active objects.
		PlayerController[] players = UnityEngine.Object.FindObjectsOfType<PlayerController>();
		foreach (PlayerController player in players)
		{
			Apply(player);
		}
	}

	private static Texture? GetOutfitTexture(int outfitIndex)
	{
		try
		{
			// Any exception from ColorManager becomes null, which lets Apply fall back to the
			// current texture.
			return ColorManager.GetTexture(outfitIndex);
		}
		catch (Exception)
		{
			return null;
		}
	}

	public static void NextSlot()
	{
		// Steps through every slot, option slots included, using (int)ActiveSlot as the array
		// index. This matches only when the enum values run from 0 without gaps.
		ActiveSlot = Catalog.Slots[((int)ActiveSlot + 1) % Catalog.Slots.Length];
		CustomizerHUD.Refresh();
	}

	public static void CycleSlot(Slot slot, int delta)
	{
		ActiveSlot = slot;
		Appearance local = Local;
		if (Catalog.IsColor(slot))
		{
			ColorChoice color = local.GetColor(slot);
			// A custom color steps to the first preset when moving forward, or to the last when
			// moving back. Presets wrap around, so preset 19 with +1 becomes 0.
			int index = ((!color.IsCustom) ? Catalog.Wrap(color.Preset, delta, Catalog.Count(slot)) : ((delta >= 0) ? 0 : (Catalog.Count(slot) - 1)));
			SetLocal(local.WithColor(slot, ColorChoice.FromPreset(slot, index)));
		}
		else
		{
			SetLocal(local.WithOption(slot, Catalog.Wrap(local.GetOption(slot), delta, Catalog.Count(slot))));
		}
	}

	/// <summary>
	/// Applique une couleur libre sur la couche en cours d'edition.
	/// </summary>
	public static void SetCustomColor(Rgb color)
	{
		// Ignored while the active tab is an option slot.
		if (Catalog.IsColor(ActiveSlot))
		{
			SetLocal(Local.WithColor(ActiveSlot, ColorChoice.FromCustom(color)));
		}
	}

	/// <summary>
	/// Applique un choix sur une couche, telle que rappelee d'une sauvegarde.
	/// </summary>
	public static void SetColor(Slot slot, ColorChoice choice)
	{
		if (Catalog.IsColor(slot))
		{
			SetLocal(Local.WithColor(slot, choice));
		}
	}

	public static void ToggleMenuLock()
	{
		CustomizerHUD.ToggleLock();
	}

	/// <summary>
	/// Remet une couche a sa valeur par defaut : l'index de palette 0.
	/// </summary>
	public static void ResetSlot(Slot slot)
	{
		ActiveSlot = slot;
		SetLocal(Local.WithDefault(slot));
	}

	public static void Reset()
	{
		ResetSlot(ActiveSlot);
	}

	public static void SetLocal(Appearance a)
	{
		_local = a;
		// Each call pushes these deadlines forward, so rapid changes such as dragging a picker
		// repaint once and save and broadcast once they settle.
		// Unscaled time keeps the timers running when the time scale changes.
		_applyAt = Time.unscaledTime + ApplyDelay;
		_syncAt = Time.unscaledTime + SyncDelay;
		// The HUD updates immediately, ahead of the delayed repaint.
		CustomizerHUD.ClearError();
		CustomizerHUD.Refresh();
	}

	/// <summary>
	/// Applique et rediffuse les reglages de couleur en attente.
	/// </summary>
	public static void FlushPending()
	{
		// Returns early when nothing is pending.
		if (_applyAt < 0f && _syncAt < 0f)
		{
			return;
		}
		float unscaledTime = Time.unscaledTime;
		PlayerController local = PlayerController.Local;
		// Each deadline is cleared before it is acted on, so a failed apply or broadcast is not
		// retried until the next change.
		if (_applyAt >= 0f && unscaledTime >= _applyAt)
		{
			_applyAt = -1f;
			if (local != null)
			{
				Apply(local);
			}
		}
		if (_syncAt >= 0f && unscaledTime >= _syncAt)
		{
			_syncAt = -1f;
			// The save happens even when there is no local PlayerController; only the broadcast
			// needs one.
			SavedAppearance.Save(Local);
			if (local != null)
			{
				Broadcast(local);
			}
		}
	}

	/// <summary>
	/// Persiste les couleurs sans rediffuser.
	/// </summary>
	public static void SaveNow()
	{
		// Saves only if a sync is pending and then cancels it, so the next FlushPending will not
		// broadcast this change.
		if (!(_syncAt < 0f))
		{
			_syncAt = -1f;
			SavedAppearance.Save(Local);
		}
	}

	private static void Broadcast(PlayerController local)
	{
		try
		{
			// Rebuilds the player data from the current ID and username and invokes the private
			// RPC through reflection.
			NetworkPlayerData playerData = new NetworkPlayerData(local.PlayerData.ID.ToString(), local.PlayerData.Username.ToString());
			RpcDefinePlayerData.Invoke(local, new object[1] { playerData });
		}
		catch (Exception ex)
		{
			Plugin.Logger.LogError($"Error broadcasting appearance: {ex}");
		}
	}

	public static string TagLocalId(string? id)
	{
		// Any old tags are stripped before the current look is added, and the default look gives
		// the bare ID.
		string tagged = AppearanceCodec.Encode(id, Local);
		// An ID that is too long is sent without any tag, so other players
		// decode the default look. The warning is logged only once per run because the flag is
		// static.
		if (tagged.Length > AppearanceCodec.MaxIdLength)
		{
			if (!_longIdWarned)
			{
				_longIdWarned = true;
				Plugin.Logger.LogWarning($"Player ID too long to carry the appearance ({tagged.Length} > {AppearanceCodec.MaxIdLength}); other players will see the default look.");
			}
			return AppearanceCodec.StripTags(id);
		}
		return tagged;
	}
}
