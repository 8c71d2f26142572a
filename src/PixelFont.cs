/*
 * Draws text as solid rectangles from a built-in bitmap font with five columns and seven rows,
 * using a 1x1 texture stretched over each run of lit pixels. The static constructor unpacks the
 * packed glyph table once, measuring each glyph's inked width and left-aligning its rows. Index
 * maps characters to glyphs, Width and Rects lay text out with the same advance rule, and the Draw
 * methods feed the rectangles from Rects to a SpriteBatch.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FpsBase;

/// <summary>Letra de 5x7 puntos, de ancho proporcional, dibujada con la textura de 1x1.</summary>
public static class PixelFont
{
    /// <summary>
    /// The glyph order; glyph g's seven row values start at position g times 7 in Bits.
    /// </summary>
    private const string Chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789.,:!?()-+/$%[]*_'<>";
    /// <summary>
    /// One character per row, read as a digit 0-9 or as a letter counting up from 10 at 'A'; its
    /// low five bits are the columns, with bit 4 the leftmost.
    /// </summary>
    private const string Bits = "EHHVHHHUHHUHHUEHGGGHEUHHHHHUVGGUGGVVGGUGGGEHGNHHFHHHVHHHS88888S72222ICHIKOKIHGGGGGGVHRLLHHHHHPLJHHEHHHHHEUHHUGGGEHHHLIDUHHUKIHFGGE11UV444444HHHHHHEHHHHHA4HHHLLLAHHA4AHHHHA4444V1248GVEHJLPHE8O8888SEH1248VU11E11U26AIV22VGU11HE68GUHHEV124888EHHEHHEEHHF12C000000G000008G0G000G0GGGGG0GEH1240448GGG84G84448G000S000044V440122488G4FKE5U4PP248JJOGGGGGOO88888O0LEVEL0000000VGG00000248G842G84248G";
    private const int Rows = 7, SpaceWidth = 3;
    private static readonly byte[] Glyph = new byte[Chars.Length * Rows];
    private static readonly int[] GlyphWidth = new int[Chars.Length];
    private static readonly List<Rectangle> _rects = new();

    static PixelFont()
    {
        for (int g = 0; g < Chars.Length; g++)
        {
            int all = 0;
            // all ORs every row together, giving the columns used anywhere in the glyph.
            for (int r = 0; r < Rows; r++) { char b = Bits[g * Rows + r]; all |= Glyph[g * Rows + r] = (byte)(b <= '9' ? b - '0' : b - 'A' + 10); }
            int left = 4; while ((all >> left & 1) == 0) left--;   // columna más a la izquierda con punto
            // The rightmost column with a dot.
            int right = 0; while ((all >> right & 1) == 0) right++;
            // Example: if the columns in use are 01110, left is 3, right is 1 and the width is 3;
            // the rows then shift one place so the glyph starts at bit 4.
            GlyphWidth[g] = left - right + 1;
            for (int r = 0; r < Rows; r++) Glyph[g * Rows + r] = (byte)(Glyph[g * Rows + r] << (4 - left));
        }
    }

    private static int Index(char c)
    {
        c = char.ToUpperInvariant(c);
        // Accented capitals and Ñ are drawn as their plain letters; lowercase ones were made
        // uppercase just above.
        int a = "ÁÉÍÓÚÜÑ".IndexOf(c);
        if (a >= 0) c = "AEIOUUN"[a];
        if (c == ' ') return -1;
        int i = Chars.IndexOf(c);
        // Any other character is drawn as '?'.
        return i >= 0 ? i : Chars.IndexOf('?');
    }

    /// <summary>
    /// A space has no glyph and only advances 3 columns.
    /// </summary>
    private static int Advance(int i) => i < 0 ? SpaceWidth : GlyphWidth[i];

    public static int Height(int scale) => Rows * scale;

    public static int Width(string text, int scale)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        // One blank column goes between each pair of characters and none after the last: "AB" is 1
        // plus both glyph widths, times scale.
        int w = text.Length - 1;
        foreach (var c in text) w += Advance(Index(c));
        return w * scale;
    }

    internal static List<Rectangle> Rects(string text, int x, int y, int scale)
    {
        // The list is shared and cleared on every call, so a caller must use the result before
        // calling again.
        _rects.Clear();
        if (text == null) return _rects;
        foreach (var c in text)
        {
            int i = Index(c);
            // A space (i < 0) draws nothing but still advances.
            for (int r = 0; i >= 0 && r < Rows; r++)
            {
                int bits = Glyph[i * Rows + r];
                // Adjacent lit columns in a row merge into one rectangle: a row of 11011 yields
                // two rectangles, each two columns wide.
                for (int col = 0; col < 5;)
                {
                    if ((bits >> (4 - col) & 1) == 0) { col++; continue; }
                    int start = col;
                    while (col < 5 && (bits >> (4 - col) & 1) != 0) col++;
                    _rects.Add(new Rectangle(x + start * scale, y + r * scale, (col - start) * scale, scale));
                }
            }
            // The advance matches Width, so DrawCentered and DrawRight line up with what is drawn.
            x += (Advance(i) + 1) * scale;
        }
        return _rects;
    }

    public static void Draw(SpriteBatch sb, Texture2D px, string text, int x, int y, int scale, Color color)
    {
        foreach (var r in Rects(text, x, y, scale)) sb.Draw(px, r, color);
    }

    public static void DrawShadow(SpriteBatch sb, Texture2D px, string text, int x, int y, int scale, Color color)
    {
        // The shadow is offset by half the scale, at least one pixel, and drawn first so the text
        // sits on top.
        int o = Math.Max(1, scale / 2);
        // The shadow fades along with the text, at 80% of its alpha.
        Draw(sb, px, text, x + o, y + o, scale, Color.Black * (color.A / 255f * 0.8f));
        Draw(sb, px, text, x, y, scale, color);
    }

    public static void DrawCentered(SpriteBatch sb, Texture2D px, string text, int cx, int y, int scale, Color color)
        => Draw(sb, px, text, cx - Width(text, scale) / 2, y, scale, color);

    public static void DrawRight(SpriteBatch sb, Texture2D px, string text, int right, int y, int scale, Color color)
        => Draw(sb, px, text, right - Width(text, scale), y, scale, color);
}
