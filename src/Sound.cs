using System;
using System.Runtime.InteropServices;
using System.Threading;

// we drive Windows' wave-in and wave-out (winmm, built into every
// version of Windows) directly.

sealed class Sound
{
  const uint WAVE_MAPPER = 0xFFFFFFFF;
  const uint WHDR_DONE = 1;
  const uint TIME_SAMPLES = 2;        // MMTIME "type" value
  public const int RATE = 16000;      // 16-bit mono, both ways
  public const int MAX = RATE * 10;   // 10s of what he heard

  // [StructLayout] field order must match the Windows structs
  [StructLayout(LayoutKind.Sequential)]
  struct WaveFormat { public ushort tag, channels; public uint rate, bytesPerSec; public ushort blockAlign, bits, extra; }

  [StructLayout(LayoutKind.Sequential)]
  struct WaveHdr { public IntPtr data; public uint length, recorded; public IntPtr user; public uint flags, loops; public IntPtr next, reserved; }

  [StructLayout(LayoutKind.Sequential)]
  struct MmTime { public uint type, u, pad; }

  /// <summary>
  /// Taken at run time: the IntPtr fields make the header larger in 64-bit processes.
  /// </summary>
  static readonly int HDR = Marshal.SizeOf(typeof(WaveHdr));

  static WaveFormat Mono16()
  {
    return new WaveFormat { tag = 1, channels = 1, rate = RATE, bytesPerSec = RATE * 2, blockAlign = 2, bits = 16 };
  }

  // wave-out and wave-in share the same WAVEHDR header format
  static IntPtr NewHeader(IntPtr data, int bytes)
  {
    IntPtr p = Marshal.AllocHGlobal(HDR);
    Marshal.StructureToPtr(new WaveHdr { data = data, length = (uint)bytes }, p, false);
    return p;
  }

  static WaveHdr Read(IntPtr p) { return (WaveHdr)Marshal.PtrToStructure(p, typeof(WaveHdr)); }

  [DllImport("winmm.dll")] static extern int waveInOpen(out IntPtr h, uint dev, ref WaveFormat f, IntPtr cb, IntPtr inst, uint flags);
  [DllImport("winmm.dll")] static extern int waveInPrepareHeader(IntPtr h, IntPtr hdr, int size);
  [DllImport("winmm.dll")] static extern int waveInUnprepareHeader(IntPtr h, IntPtr hdr, int size);
  [DllImport("winmm.dll")] static extern int waveInAddBuffer(IntPtr h, IntPtr hdr, int size);
  [DllImport("winmm.dll")] static extern int waveInStart(IntPtr h);
  [DllImport("winmm.dll")] static extern int waveInReset(IntPtr h);
  [DllImport("winmm.dll")] static extern int waveInClose(IntPtr h);

  [DllImport("winmm.dll")] static extern int waveOutOpen(out IntPtr h, uint dev, ref WaveFormat f, IntPtr cb, IntPtr inst, uint flags);
  [DllImport("winmm.dll")] static extern int waveOutPrepareHeader(IntPtr h, IntPtr hdr, int size);
  [DllImport("winmm.dll")] static extern int waveOutUnprepareHeader(IntPtr h, IntPtr hdr, int size);
  [DllImport("winmm.dll")] static extern int waveOutWrite(IntPtr h, IntPtr hdr, int size);
  [DllImport("winmm.dll")] static extern int waveOutReset(IntPtr h);
  [DllImport("winmm.dll")] static extern int waveOutClose(IntPtr h);
  [DllImport("winmm.dll")] static extern int waveOutGetPosition(IntPtr h, ref MmTime t, int size);

  // MIC
  readonly short[] heard = new short[MAX];
  volatile int n;
  volatile bool recording;
  public volatile float micLevel;
  Thread recThread;
  IntPtr inDev;

  public bool StartMic()
  {
    StopMic();
    WaveFormat w = Mono16();
    if (waveInOpen(out inDev, WAVE_MAPPER, ref w, IntPtr.Zero, IntPtr.Zero, 0) != 0) { inDev = IntPtr.Zero; return false; }
    n = 0; micLevel = 0;
    recording = true;
    IntPtr dev = inDev;
    // 800 samples each; six buffers queue 300ms while the polling thread catches up.
    const int BUF = 1600; // 50ms each
    IntPtr[] data = new IntPtr[6], hdrs = new IntPtr[6];
    for (int i = 0; i < hdrs.Length; i++)
    {
      data[i] = Marshal.AllocHGlobal(BUF);
      hdrs[i] = NewHeader(data[i], BUF);
      waveInPrepareHeader(dev, hdrs[i], HDR);
      waveInAddBuffer(dev, hdrs[i], HDR);
    }
    // If start fails the thread skips its loop and goes straight to cleanup, and the mic is off.
    if (waveInStart(dev) != 0) { recording = false; inDev = IntPtr.Zero; }
    recThread = new Thread(delegate ()
    {
      short[] tmp = new short[BUF / 2];
      int b = 0;
      while (recording)
      {
        // The driver fills buffers in the order they were queued, so checking them round-robin
        // keeps the audio in sequence.
        WaveHdr h = Read(hdrs[b]);
        if ((h.flags & WHDR_DONE) == 0) { Thread.Sleep(5); continue; }
        int got = (int)h.recorded / 2;
        Marshal.Copy(data[b], tmp, 0, got);
        float sum = 0;
        for (int i = 0; i < got; i++) { float s = tmp[i] / 32768f; sum += Math.Abs(s); }
        // Mean absolute level from 0 to 1, 40% new: a jump to full level reads 0.4, then 0.64.
        if (got > 0) micLevel = micLevel * 0.6f + (sum / got) * 0.4f;   // leaky meter
        // Past ten seconds the meter keeps moving but samples are dropped.
        int keep = Math.Min(got, MAX - n);
        if (keep > 0) { Array.Copy(tmp, 0, heard, n, keep); n += keep; }
        // Read returned a copy, so the cleared flags are written back before requeueing.
        h.flags &= ~WHDR_DONE; h.recorded = 0;
        Marshal.StructureToPtr(h, hdrs[b], false);
        waveInAddBuffer(dev, hdrs[b], HDR);
        b = (b + 1) % hdrs.Length;
      }
      // Cleanup stays on this thread so no buffer is freed while the driver can still fill it;
      // reset hands queued buffers back first.
      waveInReset(dev);
      for (int i = 0; i < hdrs.Length; i++)
      {
        waveInUnprepareHeader(dev, hdrs[i], HDR);
        Marshal.FreeHGlobal(hdrs[i]); Marshal.FreeHGlobal(data[i]);
      }
      waveInClose(dev);
    });
    recThread.IsBackground = true; recThread.Name = "robo-mic"; recThread.Start();
    return MicOn;
  }

  public bool MicOn { get { return inDev != IntPtr.Zero; } }
  public int HeardSamples { get { return n; } }

  // stop listening and return what was heard (16-bit mono, 16kHz)
  public short[] StopMic()
  {
    if (inDev == IntPtr.Zero) return new short[0];
    recording = false;
    // Waits at most 800ms, then copies whatever count had been stored.
    recThread.Join(800);
    inDev = IntPtr.Zero; micLevel = 0;
    short[] got = new short[n];
    Array.Copy(heard, got, n);
    return got;
  }

  // SPEAKER -- wave-out hands the sound to the driver and returns right away

  // hand a buffer to the speaker and keep it
  IntPtr outDev, outHdr, outData;
  short[] playing;   // what's playing now, so VoiceLevel can read the waveform

  public bool Play(short[] pcm)
  {
    StopVoice();
    if (pcm == null || pcm.Length == 0) return false;
    WaveFormat w = Mono16();
    if (waveOutOpen(out outDev, WAVE_MAPPER, ref w, IntPtr.Zero, IntPtr.Zero, 0) != 0)
    { outDev = IntPtr.Zero; return false; }
    // The driver reads this after Play returns, so it lives until StopVoice.
    outData = Marshal.AllocHGlobal(pcm.Length * 2);
    Marshal.Copy(pcm, 0, outData, pcm.Length);
    outHdr = NewHeader(outData, pcm.Length * 2);
    waveOutPrepareHeader(outDev, outHdr, HDR);
    if (waveOutWrite(outDev, outHdr, HDR) != 0) { StopVoice(); return false; }
    playing = pcm;
    return true;
  }

  int Pos()
  {
    if (outDev == IntPtr.Zero) return 0;
    MmTime t = new MmTime { type = TIME_SAMPLES };   // must say which unit we want back
    waveOutGetPosition(outDev, ref t, Marshal.SizeOf(typeof(MmTime)));
    return t.type == TIME_SAMPLES ? (int)t.u : 0;    // don't trust a garbage field if we didn't get samples
  }

  /// <summary>
  /// The driver sets the done flag once the last sample has played.
  /// </summary>
  public bool Talking { get { return outDev != IntPtr.Zero && playing != null && (Read(outHdr).flags & WHDR_DONE) == 0; } }

  // how loud he is right now, read from what he's saying
  public float VoiceLevel()
  {
    if (!Talking) return 0;
    // 400 samples, 25ms from the play position on, clamped to the clip's end.
    int at = Math.Min(Pos(), playing.Length), end = Math.Min(at + 400, playing.Length);
    float sum = 0;
    for (int i = at; i < end; i++) { float s = playing[i] / 32768f; sum += Math.Abs(s); }
    return end > at ? sum / (end - at) : 0;
  }

  public void StopVoice()
  {
    if (outDev != IntPtr.Zero)
    {
      // Reset first so the header is no longer queued; only then unprepare it and free the memory.
      waveOutReset(outDev); waveOutUnprepareHeader(outDev, outHdr, HDR); waveOutClose(outDev);
      Marshal.FreeHGlobal(outHdr); Marshal.FreeHGlobal(outData);
      outDev = IntPtr.Zero;
    }
    playing = null;
  }

  // no sound file ships with robo, so he makes one
  public static short[] Chime()
  {
    int n = (int)(RATE * 0.6f);
    float[] f = new float[n];
    float[] notes = { 392f, 523f, 659f, 1047f };   // G4 C5 E5 C6, a little rising chord
    for (int k = 0; k < 4; k++)
    {
      // Notes start every 75ms, 1200 samples; the last runs from 3600 to 9200, inside the 9600.
      int start = k * RATE * 75 / 1000;
      float dur = k == 3 ? 0.35f : 0.12f;          // the last one hangs
      float gain = k == 3 ? 0.30f : 0.22f;
      for (int j = 0; j < (int)(dur * RATE) && start + j < n; j++)
      {
        float t = (float)j / RATE;
        float v = t * notes[k];
        // Triangle wave from -1 to 1 for the first three notes, sine for the last.
        float wave = k == 3 ? (float)Math.Sin(v * 2 * Math.PI) : (float)(4 * Math.Abs(v - Math.Floor(v) - 0.5) - 1);
        float env = t < 0.012f ? t / 0.012f : (float)Math.Exp(-(t - 0.012f) / dur * 6.9f);  // fast attack, ~60dB decay by the end
        f[start + j] += wave * env * gain;
      }
    }
    short[] o = new short[n];
    // Overlapping notes add, so the sum is clamped to the 16-bit range.
    for (int i = 0; i < n; i++) o[i] = (short)Math.Max(-32768, Math.Min(32767, f[i] * 32767));
    return o;
  }
}

static class Build { public const int N = 1796491662; }
