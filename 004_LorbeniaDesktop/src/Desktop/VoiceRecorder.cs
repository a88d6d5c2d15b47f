/*
 * Records microphone audio to an M4A file in the temp folder. Start turns failures into
 * VoiceException codes and deletes the partial file. Only a successful start stores the path and
 * capture and restarts the timer. Stop then returns the file with its length, or deletes it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Lorbenia.Core.Chat;
using Windows.Devices.Enumeration;
using Windows.Media.Capture;
using Windows.Media.MediaProperties;
using Windows.Storage;

namespace Lorbenia.Desktop.Infrastructure;

/// <summary>يسجّل الصوت من ميكروفون المستخدم</summary>
public sealed class VoiceRecorder : IDisposable
{
    private MediaCapture? capture;
    private readonly Stopwatch watch = new();
    private string path = "";

    public long Elapsed => watch.ElapsedMilliseconds;

    /// <summary>يبدأ التسجيل، مع التحقّق من وجود ميكروفون</summary>
    public async Task Start()
    {
        var devices = await DeviceInformation.FindAllAsync(DeviceClass.AudioCapture);
        // With no capture device it fails with "nomic" before any capture or file exists, so there
        // is nothing to clean up.
        if (devices.Count == 0) throw new VoiceException("nomic");

        var media = new MediaCapture();
        var file = Path.Combine(Path.GetTempPath(), Voice.FileName(DateTimeOffset.Now));
        try
        {
            await media.InitializeAsync(new()
            {
                StreamingCaptureMode = StreamingCaptureMode.Audio,
            });
            var folder = await StorageFolder.GetFolderFromPathAsync(Path.GetDirectoryName(file)!);
            var store = await folder.CreateFileAsync(Path.GetFileName(file), CreationCollisionOption.ReplaceExisting);
            await media.StartRecordToStorageFileAsync(MediaEncodingProfile.CreateM4a(AudioEncodingQuality.Medium), store);
        }
        catch (UnauthorizedAccessException)
        {
            // A refused microphone or folder access maps to "denied", after the capture is
            // disposed and the file is removed.
            media.Dispose();
            Discard(file);
            throw new VoiceException("denied");
        }
        catch (Exception e) when (e is not VoiceException)
        {
            media.Dispose();
            Discard(file);
            throw new VoiceException("failed");
        }

        path = file;
        capture = media;
        watch.Restart();
    }

    /// <summary>يوقف التسجيل ويعيد التسجيل</summary>
    public async Task<Recorded?> Stop(bool keep)
    {
        var media = capture;
        // Clearing the field before awaiting makes a repeated Stop return null instead of stopping
        // the same capture twice.
        capture = null;
        if (media is null) return null;

        var file = path;
        watch.Stop();
        var length = watch.ElapsedMilliseconds;

        // A failed stop drops the recording even when keep was requested.
        try { await media.StopRecordAsync(); } catch (Exception) { keep = false; }
        media.Dispose();

        if (keep) return new(file, length);
        Discard(file);
        return null;
    }

    public static void Discard(string file)
    {
        // IO and access errors are swallowed, so discarding never throws for them.
        try { File.Delete(file); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    public void Dispose()
    {
        if (capture is null) return;
        // The stop task is not awaited, so the file is deleted after Dispose returns.
        _ = Stop(false);
    }
}
