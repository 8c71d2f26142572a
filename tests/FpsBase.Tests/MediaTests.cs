/*
 * Checks standalone helpers: the voice codec round trip, saving and loading settings, pixel-font
 * sizes against drawn rects, and sound falloff and pan.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace FpsBase.Tests;

public class MediaTests
{
    [Fact]
    public void VoiceCodecRoundTripsWithinItsStep()
    {
        // Every seventh value in -32635 to 32635 must come back within (|x| + 132) / 32. For
        // example, x 1000 allows 35 and x 32635 allows 1024, so the allowed error grows with size.
        for (int x = -32635; x <= 32635; x += 7)
        {
            int back = VoiceChat.Decode(VoiceChat.Encode((short)x));
            Assert.True(Math.Abs(back - x) <= (Math.Abs(x) + 132) / 32, $"{x} -> {back}");
        }
        // short.MinValue lies beyond that range and decodes to -32124.
        Assert.Equal(-32124, (int)VoiceChat.Decode(VoiceChat.Encode(short.MinValue)));
    }

    [Fact]
    public void SettingsSaveLoadAndBrokenFile()
    {
        string folder = Settings.Folder;
        // Folder points at a fresh temp directory so no existing settings are touched; finally
        // deletes that directory and restores Folder.
        Settings.Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        try
        {
            var s = new Settings { Sensitivity = 1.7f, InvertY = true, VoiceMode = 2, VoiceVolume = 40 };
            s.Binds["jump"] = Keys.J;
            s.Save();
            var back = Settings.Load();
            Assert.Equal((1.7f, true, 2, 40f), (back.Sensitivity, back.InvertY, back.VoiceMode, back.VoiceVolume));
            // forward was never bound, so Key returns its default W.
            Assert.Equal((Keys.J, Keys.W), (back.Key("jump"), back.Key("forward")));

            // A cut-off file with a string where a number belongs must load as defaults:
            // sensitivity 1 and Space for jump.
            File.WriteAllText(Settings.FilePath, "{\"Sensitivity\": \"mucho\", ");
            var broken = Settings.Load();
            Assert.Equal((1f, Keys.Space), (broken.Sensitivity, broken.Key("jump")));
        }
        finally { Directory.Delete(Settings.Folder, true); Settings.Folder = folder; }
    }

    [Theory]
    [InlineData("VIVOS: 12", 1)]
    [InlineData("I.Ñ[$%]~ Mundo", 3)]
    public void FontWidthAndHeightAreWhatDrawCovers(string text, int scale)
    {
        // Rects drawn at (10, 20) must start exactly there and cover Width by Height, including
        // punctuation and Ñ at scale 3.
        var rects = PixelFont.Rects(text, 10, 20, scale);
        int left = rects.Min(r => r.Left), right = rects.Max(r => r.Right);
        int top = rects.Min(r => r.Top), bottom = rects.Max(r => r.Bottom);
        Assert.Equal((10, PixelFont.Width(text, scale)), (left, right - left));
        Assert.Equal((20, PixelFont.Height(scale)), (top, bottom - top));
    }

    [Fact]
    public void EarsFallOffWithDistanceAndPanToTheSide()
    {
        // With UnitX as the third argument and a range of 40, a source 10 m along +X pans past
        // 0.7. Volume at 10 m beats 30 m, and at 50 m it is 0.
        float pan = Sfx.Ears(new Vector3(10, 0, 0), Vector3.Zero, Vector3.UnitX, 40, out float near);
        Sfx.Ears(new Vector3(0, 0, -30), Vector3.Zero, Vector3.UnitX, 40, out float far);
        Sfx.Ears(new Vector3(0, 0, -50), Vector3.Zero, Vector3.UnitX, 40, out float gone);
        Assert.True(pan > 0.7f && near > far && far > 0 && gone == 0);
    }
}
