using System.Collections.Generic;

namespace FpsBase;

/// <summary>Textos del HUD armados cada cuadro: se reusa el último mientras el valor no cambie.</summary>
public static class HudText
{
    private static readonly Dictionary<string, (int N, string Text)> _of = new();
    private static readonly Dictionary<string, (string A, string Text)> _join = new();

    public static string Of(string prefix, int n)
    {
        if (_of.TryGetValue(prefix, out var e) && e.N == n) return e.Text;
        var t = prefix + n;
        _of[prefix] = (n, t);
        return t;
    }

    public static string Join(string a, string b)
    {
        if (_join.TryGetValue(b, out var e) && e.A == a) return e.Text;
        var t = a + b;
        _join[b] = (a, t);
        return t;
    }
}
