using System;

namespace Style;

// One CSS value: a colour, a length, a keyword, the var() form of a custom
// property, a mixture of colours. Anything else a stylesheet needs is still
// makeable, because verbatim turns text nobody has checked into a value.
//
// A value remembers what it is and puts it onto a line in plain CSS. Each
// value class has to_css on itself; writing lives in the classes, not in one
// function with a case per kind, so asking a value how it writes itself takes
// no run-time check at all.
public interface css_value
{
    // The value as the text of a stylesheet.
    string to_css();
}

// A colour: a red, green, blue and alpha, each of the channels from 0 to 255
// and the alpha from 0 to 1.
public sealed class colour : css_value
{
    // The channels as whole numbers from 0 to 255 and the alpha kept to
    // thousandths. A colour here is exact: two colours are the same colour
    // when the numbers are the same, which comparing decimals cannot promise.
    public readonly int red;
    public readonly int green;
    public readonly int blue;
    public readonly int opacity;

    public colour(int red, int green, int blue, double alpha = 1.0)
    {
        // Every channel is checked before any field is set, so a refused colour never leaves part
        // of itself behind.
        if (red < 0 || red > 255 || green < 0 || green > 255 || blue < 0 || blue > 255)
            throw new style_error(
                $"a channel of a colour is a whole number from 0 to 255, and ({red}, {green}, {blue}) has one that is not");

        // Written as a negation so that NaN is refused too, since every comparison with NaN is
        // false.
        if (!(alpha >= 0 && alpha <= 1))
            throw new style_error("the alpha of a colour is a number from 0 to 1");

        this.red = red;
        this.green = green;
        this.blue = blue;
        // Kept to thousandths, rounded half up: 0.5 is 500, 0.0004 is 0 and 0.9996 is 1000.
        opacity = (int)Math.Floor(alpha * 1000 + 0.5);
    }
    // The alpha as the number a page reads it: 1 is solid and 0 is not there.
    public double alpha => opacity / 1000.0;

    // A colour some design has written as text: #rgb, #rrggbb, #rrggbbaa or
    // rgb(r, g, b). Whatever else CSS will take as a colour is something the
    // code already holds in a colour and does not come through here.
    public static colour parse(string text)
    {
        var parsed = read(text);
        if (parsed == null)
            throw new style_error(
                $"'{text}' is no colour: a colour is #rgb, #rrggbb, #rrggbbaa or rgb(r, g, b), with an alpha rgba(r, g, b, a)");
        return parsed;
    }

    // As parse, but says nothing came of text that is no colour, so a reading
    // that takes a word either way can ask without a refusal being one of the
    // channels taken.
    public static colour read(string text)
    {
        if (text.StartsWith("#", StringComparison.Ordinal))
            return hexadecimal(text[1..]);

        var open = text.IndexOf("(", StringComparison.Ordinal);
        if (open < 0 || !text.EndsWith(")", StringComparison.Ordinal))
            return null;

        var name = text[..open];
        // The name is compared exactly, so `RGB(` or `rgb (` is no colour. Both rgb and rgba take
        // an alpha or go without one.
        if (name != "rgb" && name != "rgba")
            return null;

        return functional(text[(open + 1)..^1]);
    }

    // "#rgb", "#rgba", "#rrggbb" or "#rrggbbaa".
    static colour hexadecimal(string digits)
    {
        if (digits.Length != 3 && digits.Length != 4 && digits.Length != 6 && digits.Length != 8)
            return null;

        var values = new System.Collections.Generic.List<int>();
        foreach (var character in digits)
        {
            var value = character >= '0' && character <= '9' ? character - '0'
                : character >= 'a' && character <= 'f' ? character - 'a' + 10
                : character >= 'A' && character <= 'F' ? character - 'A' + 10
                : -1;
            if (value < 0)
                return null;
            values.Add(value);
        }

        var short_form = digits.Length <= 4;
        // A short digit is doubled, so f is 15 * 17 = 255 and a is 170. A long pair is high * 16 +
        // low.
        int channel(int index) => short_form ? values[index] * 17 : values[2 * index] * 16 + values[2 * index + 1];

        // The alpha pair in thousandths by whole numbers, channel / 255 rounded half up: 0x80 is
        // (256000 + 255) / 510 = 502, an alpha of 0.502, and 0xff comes to exactly 1000.
        var alpha = digits.Length == 4 || digits.Length == 8 ? (channel(3) * 2000 + 255) / 510 : 1000;
        return new colour(channel(0), channel(1), channel(2), alpha / 1000.0);
    }

    // "rgb(r, g, b[, a])" written either as rgb() or as rgba().
    static colour functional(string inside)
    {
        var parts = new System.Collections.Generic.List<string>();
        var alpha_text = "";
        var has_alpha = false;

        // With commas the alpha is a fourth item. Without them it follows a slash. Any count of
        // channels but three is refused further down.
        if (inside.Contains(","))
        {
            foreach (var part in inside.Split(','))
                parts.Add(part.Trim());
            if (parts.Count == 4)
            {
                has_alpha = true;
                alpha_text = parts[3];
                parts.RemoveAt(3);
            }
        }
        else
        {
            var slash = inside.IndexOf("/", StringComparison.Ordinal);
            var channels = slash < 0 ? inside : inside[..slash];
            if (slash >= 0)
                alpha_text = inside[(slash + 1)..].Trim();
            // Runs of spaces leave empty pieces, and those are dropped.
            foreach (var part in channels.Split(' '))
                if (part.Length > 0)
                    parts.Add(part);

            has_alpha = slash >= 0;
            // A slash with nothing after it reads as no colour.
            if (has_alpha && alpha_text.Length == 0)
                return null;
        }

        if (parts.Count != 3)
            return null;

        var values = new System.Collections.Generic.List<int>();
        foreach (var part in parts)
        {
            var percentage = part.EndsWith("%", StringComparison.Ordinal);
            var number = percentage ? part[..^1] : part;
            var value = decimal_number(number);
            // 50% is 127.5, which rounds to 128 below.
            var channel = percentage ? value * 255 / 100 : value;
            // A number that does not stand comes back as NaN, which is neither at least 0 nor at
            // most 255, so this refuses it too.
            if (!(channel >= 0 && channel <= 255))
                return null;
            values.Add((int)Math.Floor(channel + 0.5));
        }

        var alpha = 1.0;
        if (has_alpha)
        {
            var percentage = alpha_text.EndsWith("%", StringComparison.Ordinal);
            var number = percentage ? alpha_text[..^1] : alpha_text;
            var value = decimal_number(number);
            alpha = percentage ? value / 100 : value;
            if (!(alpha >= 0 && alpha <= 1))
                return null;
        }

        return new colour(values[0], values[1], values[2], alpha);
    }

    // A written number: digits and at most one point, no sign, and at most
    // twelve digits so that no reading is ever too large for a double to hold.
    // Returns NaN for a number that does not stand.
    static double decimal_number(string text)
    {
        double digits_value = 0;
        double divisor = 1;
        var digits = 0;
        var after_point = false;
        for (var i = 0; i < text.Length; i++)
        {
            var character = text[i];
            // A second point falls to the last branch and spoils the number.
            if (character == '.' && !after_point)
                after_point = true;
            else if (character >= '0' && character <= '9')
            {
                digits_value = digits_value * 10 + (character - '0');
                digits++;
                if (after_point)
                    divisor *= 10;
            }
            else
                return double.NaN;
        }
        // Twelve digits stay below 10^12, which a double holds exactly, so only the last division
        // rounds: "12.5" is 125 / 10. A lone point or empty text has no digits and is refused.
        return digits == 0 || digits > 12 ? double.NaN : digits_value / divisor;
    }

    public string to_css()
    {
        // A solid colour is written as six lowercase hex digits, so (255, 0, 128) is #ff0080. Any
        // other alpha needs rgba.
        if (opacity != 1000)
            return $"rgba({red}, {green}, {blue}, {css_text.number(alpha)})";

        return "#" + red.ToString("x2") + green.ToString("x2") + blue.ToString("x2");
    }

    public override string ToString() => to_css();

    // Whether two colours are the same colour.
    public bool same(colour other) =>
        red == other.red && green == other.green && blue == other.blue && opacity == other.opacity;

    // The same colour with another alpha.
    public colour with_alpha(double alpha) => new(red, green, blue, alpha);

    // share percent of this colour and the rest of the other one.
    public colour mix(colour other, double share)
    {
        var mine = css_text.percent(share, "the share of a colour in a mixture") / 100.0;
        var theirs = 1 - mine;
        var mixed = alpha * mine + other.alpha * theirs;
        // When both colours have an alpha of 0 there is nothing to divide by, and the mixture is
        // transparent black.
        if (mixed == 0)
            return new colour(0, 0, 0, 0);

        // Each channel is weighed by its colour's alpha as well as its share, so a see-through
        // colour pulls nothing toward itself. Red mixed at 50 with fully transparent blue is (255
        // * 0.5 + 0) / 0.5 = 255, which is red at alpha 0.5.
        int channel(int own, int other_one) =>
            rounded((own * this.alpha * mine + other_one * other.alpha * theirs) / mixed);
        return new colour(channel(red, other.red), channel(green, other.green), channel(blue, other.blue), mixed);
    }

    // A colour a number of points of lightness lighter.
    public colour lighten(double points) => with_lightness(points);

    // What lighten says of the other way.
    public colour darken(double points) => with_lightness(-points);

    // Through hue, saturation and lightness: a change of lightness keeps the
    // colour that is there, where mixing it with white only says how white it
    // is. The alpha is carried over.
    colour with_lightness(double change)
    {
        // Called only for its refusal of a change beyond 100 points. What it returns is not used.
        css_text.percent(Math.Abs(change), "how much lighter or darker a colour is");

        var red1 = red / 255.0;
        var green1 = green / 255.0;
        var blue1 = blue / 255.0;
        var largest = Math.Max(red1, Math.Max(green1, blue1));
        var smallest = Math.Min(red1, Math.Min(green1, blue1));
        var lightness = (largest + smallest) / 2;
        var chroma = largest - smallest;
        double hue = 0, saturation = 0;
        if (chroma > 0)
        {
            saturation = lightness > 0.5 ? chroma / (2 - largest - smallest) : chroma / (largest + smallest);
            // The hue is counted in sixths of a turn, and the 6 lifts a negative one when red is
            // largest and blue is above green. The division below then makes it a fraction of a
            // turn.
            hue = largest == red1 ? (green1 - blue1) / chroma + (green1 < blue1 ? 6 : 0)
                : largest == green1 ? (blue1 - red1) / chroma + 2 : (red1 - green1) / chroma + 4;
            hue /= 6;
        }

        // Lightness is held to 0..1, so lightening a near-white colour by a lot gives white rather
        // than a refusal.
        lightness = Math.Max(0, Math.Min(1, lightness + change / 100));
        // With no saturation all three channels are the same grey.
        if (saturation == 0)
        {
            var grey = rounded(lightness * 255);
            return new colour(grey, grey, grey, alpha);
        }

        var upper = lightness < 0.5 ? lightness * (1 + saturation) : lightness + saturation - lightness * saturation;
        var lower = 2 * lightness - upper;
        double part(double fraction)
        {
            if (fraction < 0) fraction += 1;
            if (fraction > 1) fraction -= 1;
            return 6 * fraction < 1 ? lower + (upper - lower) * 6 * fraction
                : 2 * fraction < 1 ? upper
                : 3 * fraction < 2 ? lower + (upper - lower) * (4 - 6 * fraction)
                : lower;
        }

        // Red and blue lie a third of a turn either side of the hue, and part wraps each one back
        // into 0..1.
        return new colour(rounded(part(hue + 1.0 / 3) * 255), rounded(part(hue) * 255), rounded(part(hue - 1.0 / 3) * 255), alpha);
    }

    // How bright the colour is to the eye, from 0 for black to 1 for white.
    public double luminance()
    {
        double linear(int channel)
        {
            var value = channel / 255.0;
            // 0.04045 is where the sRGB curve changes from a straight line to a power of 2.4.
            return value <= 0.04045 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
        }
        return 0.2126 * linear(red) + 0.7152 * linear(green) + 0.0722 * linear(blue);
    }

    // The ratio the accessibility standard reads a contrast by: 1 is one
    // colour over itself, and it can never be less.
    public double contrast(colour other)
    {
        var mine = luminance();
        var theirs = other.luminance();
        // The 0.05 keeps black from dividing by zero. Black over white is 1.05 / 0.05 = 21, the
        // largest a contrast can come to.
        return (Math.Max(mine, theirs) + 0.05) / (Math.Min(mine, theirs) + 0.05);
    }

    // A number rounded half up to a whole one.
    static int rounded(double value) => (int)Math.Floor(value + 0.5);
}
