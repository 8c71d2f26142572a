/*
 * Immediate-mode menu pieces share static state that Begin must set each frame before any other
 * call: the sprite batch, pixel texture, scale, and current and previous mouse and keyboard.
 * Clicks count on the frame the left button is released over a rectangle. Keys count on the frame
 * they go down. TextField combines Typed and Backspace to edit a caller-held string, then draws it
 * as an item with its value on the right.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace FpsBase;

/// <summary>Lo que comparten las pantallas de menú: cada pieza se dibuja y dice si la usaron.
/// Begin fija, por cuadro, dónde dibujar, la escala y el mouse y teclado (actual y anterior).</summary>
public static class Menu
{
    public static readonly Color Accent = new(255, 176, 48), TextDim = new(160, 166, 180);
    private static SpriteBatch _sb;
    private static Texture2D _px;
    private static int _s;
    private static MouseState _m, _pm;
    private static KeyboardState _k, _pk;

    public static void Begin(SpriteBatch sb, Texture2D px, int scale, MouseState m, MouseState pm, KeyboardState k, KeyboardState pk)
    {
        _sb = sb; _px = px; _s = scale; _m = m; _pm = pm; _k = k; _pk = pk;
    }

    /// <summary>
    /// Row height is one line of text at the current scale plus 6·scale of padding.
    /// </summary>
    public static int Row => PixelFont.Height(_s) + 6 * _s;

    /// <summary>
    /// Fires on release, testing where the mouse is now, not where it was pressed.
    /// </summary>
    public static bool Clicked(Rectangle r) => _m.LeftButton == ButtonState.Released && _pm.LeftButton == ButtonState.Pressed && r.Contains(_m.Position);

    public static bool Hit(Keys key) => _k.IsKeyDown(key) && _pk.IsKeyUp(key);

    public static void Title(string text, int cx, int y)
    {
        // The title is drawn at three times the scale, centred on cx, with an accent underline
        // 2·scale below it.
        int w = PixelFont.Width(text, _s * 3);
        PixelFont.DrawShadow(_sb, _px, text, cx - w / 2, y, _s * 3, Color.White);
        _sb.Draw(_px, new Rectangle(cx - w / 2, y + PixelFont.Height(_s * 3) + _s * 2, w, _s), Accent);
    }

    public static void Item(Rectangle r, string text, bool lit)
    {
        _sb.Draw(_px, r, lit ? Accent * 0.22f : Color.Black * 0.35f);
        if (lit) _sb.Draw(_px, new Rectangle(r.X, r.Y, _s, r.Height), Accent);
        PixelFont.Draw(_sb, _px, text, r.X + 4 * _s, r.Center.Y - PixelFont.Height(_s) / 2, _s, lit ? Color.White : TextDim);
    }

    private static void Value(Rectangle r, string text, Color c) => PixelFont.DrawRight(_sb, _px, text, r.Right - 4 * _s, r.Center.Y - PixelFont.Height(_s) / 2, _s, c);

    public static char Typed()
    {
        bool shift = _k.IsKeyDown(Keys.LeftShift) || _k.IsKeyDown(Keys.RightShift);
        // Returns the first newly pressed key that maps to a character, in the order
        // GetPressedKeys gives; '\0' if none do.
        foreach (var key in _k.GetPressedKeys())
        {
            if (_pk.IsKeyDown(key)) continue;
            if (key >= Keys.A && key <= Keys.Z) return (char)('A' + (key - Keys.A));
            // Shifted top-row digits are dropped, but shifted letters stay upper case.
            if (key >= Keys.D0 && key <= Keys.D9 && !shift) return (char)('0' + (key - Keys.D0));
            if (key >= Keys.NumPad0 && key <= Keys.NumPad9) return (char)('0' + (key - Keys.NumPad0));
            // With shift, period or semicolon gives a colon; this test comes before the plain
            // period.
            if (key is Keys.OemPeriod or Keys.OemSemicolon && shift) return ':';
            if (key is Keys.OemPeriod or Keys.Decimal) return '.';
            if (key is Keys.OemMinus or Keys.Subtract) return '-';
            if (key == Keys.Space) return ' ';
        }
        return '\0';
    }

    public static void TextField(Rectangle r, string label, ref string text, int max, bool focused)
    {
        char c = focused ? Typed() : '\0';
        // Characters past max are ignored.
        if (c != '\0' && text.Length < max) text += c;
        if (focused && Hit(Keys.Back) && text.Length > 0) text = text[..^1];
        Item(r, label, focused);
        // An underscore marks the cursor while focused.
        Value(r, focused ? text + "_" : text, Color.White);
    }
}
