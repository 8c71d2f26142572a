/*
 * Captures the default microphone, averages it down to 16 kHz, mu-law encodes it and queues
 * 960-byte chunks in Outgoing for the caller to send. Play does the reverse for each incoming slot
 * through that slot's own instance. Start must succeed before Pump captures anything, and Pump has
 * to be called repeatedly to drain the microphone. Speaking reports slots whose chunks arrived
 * within the last quarter second, and Dispose stops the microphone and frees the playback
 * instances.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Audio;

namespace FpsBase;

/// <summary>El chat de voz: captura del micrófono de MonoGame a 16 kHz, trozos de 960 muestras en
/// ley mu (un byte por muestra), y la voz de cada uno por su propia DynamicSoundEffectInstance.</summary>
public sealed class VoiceChat : IDisposable
{
    /// <summary>
    /// A 960-sample chunk at 16000 Hz is 60 ms of voice.
    /// </summary>
    public const int Rate = 16000, Chunk = 960;
    private const int Bias = 0x84, Clip = 32635;

    public string Problem { get; private set; } = "";
    /// <summary>
    /// True once the microphone has run for more than two seconds without a single nonzero sample.
    /// </summary>
    public bool Blocked => Capturing && !_heardAny && Environment.TickCount64 - _startedAt > 2000;   // solo silencio digital
    public bool Capturing => _mic != null && _mic.State == MicrophoneState.Started;
    public float Level { get; private set; }   // 0..1, lo último capturado
    public readonly Queue<byte[]> Outgoing = new();

    private Microphone _mic;
    private byte[] _raw;
    private readonly byte[] _chunk = new byte[Chunk];
    private int _fill, _avgN;
    private float _pos, _avg;
    private bool _heardAny, _noAudio;
    private long _startedAt;
    private readonly Dictionary<int, DynamicSoundEffectInstance> _out = new();
    private readonly Dictionary<int, double> _heard = new();
    private byte[] _pcm = new byte[Chunk * 2];

    public static byte Encode(short sample)
    {
        int s = sample, sign = s < 0 ? 0x80 : 0;
        if (s < 0) s = -s;
        s = Math.Min(s, Clip) + Bias;
        int exp = 7;
        while (exp > 0 && (s & (0x4000 >> (7 - exp))) == 0) exp--;
        // For example, 1000 plus the bias is 1132. Its top set bit gives exp 3 and the mantissa is
        // (1132 >> 6) & 15 = 1, so the byte is ~0x31 = 0xCE.
        return (byte)~(sign | exp << 4 | (s >> (exp + 3) & 0x0F));
    }

    public static short Decode(byte b)
    {
        int u = ~b & 0xFF, exp = u >> 4 & 7;
        // Low bits are lost on the way back: 0xCE decodes to ((1 << 3) + 132 << 3) - 132 = 988,
        // and 0xFF decodes to 0.
        int s = (((u & 0x0F) << 3) + Bias << exp) - Bias;
        return (short)((u & 0x80) != 0 ? -s : s);
    }

    public bool Start()
    {
        _mic = Microphone.Default;
        if (_mic == null) { Problem = "SIN MICROFONO"; return false; }
        try
        {
            _raw = new byte[_mic.GetSampleSizeInBytes(_mic.BufferDuration)];
            _mic.BufferReady += (_, _) => { };   // sin un manejador, DesktopGL no entrega muestras a GetData
            _mic.Start();
        }
        catch (NoMicrophoneConnectedException) { _mic = null; Problem = "SIN MICROFONO"; return false; }
        Problem = "";
        _startedAt = Environment.TickCount64;
        return true;
    }

    public void Pump(bool capturing)
    {
        if (!Capturing) { Level = 0; return; }
        // This is the ratio of the microphone rate to 16 kHz. A 48 kHz microphone gives 3, so
        // every third input sample emits the mean of those three.
        float step = _mic.SampleRate / (float)Rate;
        double sum = 0;
        int got, count = 0;
        while ((got = _mic.GetData(_raw)) > 0)
            for (int i = 0; i + 1 < got; i += 2)
            {
                short s = (short)(_raw[i] | _raw[i + 1] << 8);
                if (s != 0) _heardAny = true;
                sum += s * s; count++;
                // When not sending, samples still count toward Level and Blocked but are not
                // encoded.
                if (!capturing) continue;
                _avg += s; _avgN++;
                if ((_pos += 1f) < step) continue;
                _pos -= step;
                _chunk[_fill++] = Encode((short)(_avg / _avgN));
                _avg = 0; _avgN = 0;
                if (_fill == Chunk) { Outgoing.Enqueue((byte[])_chunk.Clone()); _fill = 0; }
            }
        // Any half-built chunk is dropped so the next send starts fresh.
        if (!capturing) { _fill = 0; _avg = 0; _avgN = 0; }
        // Level is the RMS of this call's samples, with 3500 mapping to full level.
        if (count > 0) Level = (float)Math.Min(1, Math.Sqrt(sum / count) / 3500);
        else if (!capturing) Level = 0;
    }

    public void Play(int slot, byte[] data, int n, float gain, float ears, double clock)
    {
        // The slot is stamped before any check, so Speaking holds for it even when there is no
        // audio hardware or the data is empty.
        _heard[slot] = clock;
        if (_noAudio || n <= 0) return;
        if (!_out.TryGetValue(slot, out var inst))
        {
            try { inst = new DynamicSoundEffectInstance(Rate, AudioChannels.Mono); }
            catch (NoAudioHardwareException) { _noAudio = true; return; }
            _out[slot] = inst;
        }
        if (inst.PendingBufferCount > 4) return;   // muy atrasada: se salta el trozo para no acumular demora
        if (_pcm.Length < n * 2) _pcm = new byte[n * 2];
        // Gain above 1 is applied by scaling the samples, clamped to 16 bits, because Volume is
        // clamped to 1 below.
        float amp = Math.Max(1f, gain);
        for (int i = 0; i < n; i++)
        {
            int s = (int)Math.Clamp(Decode(data[i]) * amp, short.MinValue, short.MaxValue);
            _pcm[2 * i] = (byte)s; _pcm[2 * i + 1] = (byte)(s >> 8);
        }
        inst.Volume = Math.Clamp(gain, 0f, 1f);
        inst.Pan = Math.Clamp(ears, -1f, 1f);
        inst.SubmitBuffer(_pcm, 0, n * 2);
        if (inst.State != SoundState.Playing) inst.Play();
    }

    public bool Speaking(int slot, double clock) => _heard.TryGetValue(slot, out var t) && clock - t < 0.25;

    public void Dispose()
    {
        if (Capturing) _mic.Stop();
        _mic = null;
        foreach (var inst in _out.Values) inst.Dispose();
        _out.Clear();
        Outgoing.Clear();
    }
}
