/*
 * Each cue's wav is built and pinned on its first enabled play, then reused from the cache. Play
 * first checks that cue's setting and returns early off Windows, and only after both checks does
 * it call PlaySound with the pinned buffer's address. Wave picks the notes for a cue, and Build
 * mixes them into samples and wraps them in a RIFF header.
 */
using System.Runtime.InteropServices;
using static Lorbenia.Desktop.Infrastructure.Services;

namespace Lorbenia.Desktop.Infrastructure;

/// <summary>The sounds the till makes: a line added or removed, a sale done, an error, a notice.</summary>
public enum Cue { Add, Remove, Success, Error, Notify }

// Cues synthesized once into 16-bit PCM wav and played through winmm's SND_MEMORY: no bundled audio
// files, and no dependency beyond what Windows ships.
public static class Sounds
{
    [DllImport("winmm.dll", EntryPoint = "PlaySound")]
    private static extern bool PlaySound(nint sound, nint module, uint flags);

    // SND_ASYNC | SND_MEMORY | SND_NODEFAULT - never falls back to the system bell on a failed play
    private const uint Flags = 0x0001 | 0x0004 | 0x0002;
    private const int Rate = 22_050;
    /// <summary>
    /// The pinned handles are never freed, so each buffer keeps a fixed address for the rest of the
    /// process.
    /// </summary>
    private static readonly Dictionary<Cue, GCHandle> cache = [];

    public static void Play(Cue cue)
    {
        // Success, Error and Notify share the notify_sound flag, read with "true" as the second
        // argument and compared to "true".
        var enabled = cue switch
        {
            Cue.Add => Settings.Enabled("scan_sound"),
            Cue.Remove => Settings.Enabled("remove_sound"),
            _ => Settings.Flag("notify_sound", "true") == "true"
        };
        if (!enabled || !OperatingSystem.IsWindows())
        {
            return;
        }
        if (!cache.TryGetValue(cue, out var handle))
        {
            // Pinning keeps the array from moving while SND_ASYNC playback reads it after Play has
            // returned.
            handle = GCHandle.Alloc(Wave(cue), GCHandleType.Pinned);
            cache[cue] = handle;
        }
        PlaySound(handle.AddrOfPinnedObject(), 0, Flags);
    }

    private static byte[] Wave(Cue cue)
    {
        // Each tuple is (frequency in Hz, length in seconds, start offset in seconds).
        var notes = cue switch
        {
            Cue.Add => new[] { (1318.5, 0.050, 0.0), (1760.0, 0.070, 0.045) },
            Cue.Remove => new[] { (880.0, 0.060, 0.0), (587.3, 0.090, 0.055) },
            Cue.Success => new[] { (1046.5, 0.120, 0.0), (1318.5, 0.120, 0.080), (1568.0, 0.240, 0.160) },
            Cue.Error => new[] { (220.0, 0.090, 0.0), (196.0, 0.140, 0.110) },
            _ => new[] { (1568.0, 0.180, 0.0), (2093.0, 0.300, 0.120) }
        };
        return Build(notes);
    }

    private static byte[] Build((double hz, double span, double at)[] notes)
    {
        // For Add, the last note ends at 0.045 + 0.070 = 0.115 s, and 0.115 × 22050 truncates to
        // 2535, plus 64 padding gives 2599 samples.
        var total = (int)(notes.Max(note => note.at + note.span) * Rate) + 64;
        var mix = new double[total];
        foreach (var (hz, span, at) in notes)
        {
            var start = (int)(at * Rate);
            var count = (int)(span * Rate);
            // The bound on total keeps a note from writing past the end of the buffer.
            for (var i = 0; i < count && start + i < total; i++)
            {
                var t = i / (double)Rate;
                // The first 88.2 samples (Rate / 250, about 4 ms) ramp up linearly, and the decay
                // falls to e^-5 by the note's end.
                var envelope = Math.Min(1, i / (Rate / 250.0)) * Math.Exp(-t * 5 / span);
                // Adds a second harmonic at quarter amplitude, and overlapping notes sum into the
                // same samples.
                mix[start + i] += envelope * (Math.Sin(2 * Math.PI * hz * t) + 0.25 * Math.Sin(4 * Math.PI * hz * t));
            }
        }
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write("RIFF"u8);
        // The RIFF size covers the 36 header bytes after it plus 2 bytes per mono 16-bit sample.
        writer.Write(36 + total * 2);
        writer.Write("WAVEfmt "u8);
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(Rate);
        // Byte rate equals Rate × 2, followed by a block align of 2.
        writer.Write(Rate * 2);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(total * 2);
        foreach (var sample in mix)
        {
            // The 0.32 gain keeps a single note's peak (about 1.25) near 0.4, and the clamp keeps
            // summed notes in range.
            writer.Write((short)(Math.Clamp(sample * 0.32, -1, 1) * short.MaxValue));
        }
        return stream.ToArray();
    }
}
