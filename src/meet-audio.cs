using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

// Captures the audio of ONE process tree (Chrome + its sandboxed
// audio-worker children) via the Windows 10 process-loopback capture
// mode (MSDN "Loopback Capture": ActivateAudioInterfaceAsync with
// AUDIOCLIENT_ACTIVATION_TYPE_PROCESS_LOOPBACK, include mode) and
// streams interleaved 16-bit 48 kHz stereo PCM to stdout.
//
// Why this exists: system-wide WASAPI loopback re-opens the SAME shared
// endpoint engine the browser renders on, which standard-mixer style
// Windows drivers (VoiceMeeter/SteelSeries GG/Focusrite) reject with
// AUDCLNT_E_DEVICE_IN_USE (0x8889000A).  Process loopback taps
// per-process FRAMES, not the endpoint, and the tapped app keeps
// rendering normally; no open, nothing to steal.
//
// Process loopback provides NO clock: a silent source produces no
// frames, so the native bridge synthesizes native-clock silence for gaps.
//
// Argument: the target PID's process tree (the renderer's parent) is
// included.  Exits when stdin closes (the bridge process goes away) or
// the target process exits.
//
// Fail-open contract shared with audio-helper.cs: any activation failure
// simply yields no audio on stdout; the bridge then synthesizes silence.
static class MeetAudio
{
    const int SampleRate = 48000;
    const int Channels = 2;
    const int BytesPerFrame = Channels * 2; // int16

    // "VAD\Process_Loopback" device identifier.
    const string ProcessLoopbackDevice = @"VAD\Process_Loopback";

    // A rejected activation here produces an asynchronous completion
    // callback (no synchronous exception), so await it on an event
    // before reading the activation result.
    [DllImport("Mmdevapi.dll", ExactSpelling = true, PreserveSig = false)]
    static extern void ActivateAudioInterfaceAsync(
        [MarshalAs(UnmanagedType.LPWStr)] string deviceInterfacePath,
        [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
        IntPtr activationParams,
        IActivateAudioInterfaceCompletionHandler completionHandler,
        out IActivateAudioInterfaceAsyncOperation activationOperation);

    [MTAThread]
    static int Main(string[] args)
    {
        uint pid;
        if (args.Length != 1 || !uint.TryParse(args[0], out pid))
        {
            // Exit code 2 means the argument is missing, extra, or not an unsigned integer.
            return 2; // usage
        }

        IAudioClient client;
        try
        {
            client = Activate(pid);
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("activate: " + e.Message);
            return 3; // fail open: no audio this run
        }

        // 48k/16/stereo, event-driven shared mode.  AUTOCONVERTPCM |
        // SRC_DEFAULT_QUALITY let WASAPI convert whatever the tapped
        // app renders into our format even if it is not 48 kHz.
        var fmt = new WaveFormatEx
        {
            wFormatTag = 1, // WAVE_FORMAT_PCM
            nChannels = Channels,
            nSamplesPerSec = SampleRate,
            nAvgBytesPerSec = SampleRate * BytesPerFrame,
            nBlockAlign = BytesPerFrame,
            wBitsPerSample = 16,
            cbSize = 0,
        };
        IntPtr fmtPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WaveFormatEx)));
        Marshal.StructureToPtr(fmt, fmtPtr, false);

        // The 200000 buffer duration is 200000 × 100 ns = 20 ms, about 960 frames at 48 kHz.
        client.Initialize(
            0 /* shared */,
            0x88060000u /* LOOPBACK | EVENTCALLBACK |
                           AUTOCONVERTPCM | SRC_DEFAULT_QUALITY */,
            200000 /* 20 ms ring, REFERENCE_TIME = 100 ns */,
            0 /* must be 0 in shared mode */,
            fmtPtr,
            IntPtr.Zero /* process-loopback client: audio session
                             GUID must be NULL or init fails with
                             AUDCLNT_E_INVALID_ARG */);

        var evt = new AutoResetEvent(false);
        client.SetEventHandle(evt.SafeWaitHandle.DangerousGetHandle());

        object capRaw;
        Guid ccid = typeof(IAudioCaptureClient).GUID;
        client.GetService(ref ccid, out capRaw);
        var cap = (IAudioCaptureClient)capRaw;

        // Stop when stdin closes (bridge gone).
        var stop = new ManualResetEvent(false);
        new Thread(() =>
        {
            // ReadByte returns -1 at end of stream; an exception is treated as the same closed
            // input.
            try { while (Console.OpenStandardInput().ReadByte() >= 0) { } }
            catch { }
            stop.Set();
        })
        { IsBackground = true }.Start();

        // Stop when the Chrome process itself goes away.
        Process target = null;
        // If the process is already gone, target stays null and only stdin closing ends the loop.
        try { target = Process.GetProcessById((int)pid); }
        catch { }

        Stream stdout = Console.OpenStandardOutput();
        // 48000 frames × 4 bytes = 192000 bytes.
        var buf = new byte[SampleRate * BytesPerFrame]; // 1 s max chunk
        client.Start();
        try
        {
            while (!stop.WaitOne(0))
            {
                // The 100 ms timeout keeps the stop and exit checks running while a silent source
                // delivers no events.
                evt.WaitOne(100);
                // Leaving here skips GetBuffer, and finally still stops the client.
                if (target != null && target.HasExited) break;
                uint packet;
                cap.GetNextPacketSize(out packet);
                while (packet > 0)
                {
                    IntPtr src;
                    uint frames, flags;
                    ulong pos, qpc;
                    cap.GetBuffer(out src, out frames, out flags, out pos, out qpc);
                    // The byte count is capped at the 1 s buffer, so a packet over 48000 frames is
                    // truncated, yet ReleaseBuffer below still frees all its frames.
                    int bytes = (int)Math.Min(
                        (long)frames * BytesPerFrame, buf.Length);
                    // A silent packet's data is not read; zeros of the same length go out instead,
                    // so the stream keeps its frame count.
                    if ((flags & 0x2u /* AUDCLNT_BUFFERFLAGS_SILENT */) != 0)
                    {
                        Array.Clear(buf, 0, bytes);
                    }
                    else
                    {
                        Marshal.Copy(src, buf, 0, bytes);
                    }
                    // The packet is released before the write, so a stalled stdout reader never
                    // holds the capture buffer.
                    cap.ReleaseBuffer(frames);
                    stdout.Write(buf, 0, bytes);
                    cap.GetNextPacketSize(out packet);
                }
                stdout.Flush();
            }
        }
        catch (IOException) { }
        finally
        {
            try { client.Stop(); } catch { }
        }
        return 0;
    }

    static IAudioClient Activate(uint pid)
    {
        // AUDIOCLIENT_ACTIVATION_PARAMS { ProcessLoopbackParams:
        // AUDIOCLIENT_PROCESS_LOOPBACK_PARAMS }, then wrapped in the
        // PROPVARIANT BLOB that ActivateAudioInterfaceAsync expects for loopback.
        const int LoopbackParamsSize = 4 /*ActivationType*/ + 4 /*TargetProcessId*/ + 4 /*ProcessLoopbackMode*/;
        IntPtr paramsMem = Marshal.AllocHGlobal(LoopbackParamsSize);
        Marshal.WriteInt32(paramsMem, 0, 1 /* AUDIOCLIENT_ACTIVATION_TYPE_PROCESS_LOOPBACK */);
        // The pid travels as raw bits; unchecked keeps values above int.MaxValue from throwing.
        Marshal.WriteInt32(paramsMem, 4, unchecked((int)pid));
        Marshal.WriteInt32(paramsMem, 8, 0 /* PROCESS_LOOPBACK_MODE_INCLUDE_TARGET_PROCESS_TREE */);

        // A PROPVARIANT is 16 bytes on 32-bit and 24 on 64-bit; 24 covers both, and the zero fill
        // leaves every unused byte cleared.
        const int blobSize = 24 /*PROPVARIANT*/;
        IntPtr blob = Marshal.AllocHGlobal(blobSize);
        for (int i = 0; i < blobSize; i++) Marshal.WriteByte(blob, i, 0);
        Marshal.WriteInt16(blob, 0, 65 /* VT_BLOB */);
        // ULONG cbSize (aligned: 4 bytes + 4 padding).
        Marshal.WriteInt32(blob, 8, LoopbackParamsSize);
        // The blob pointer follows the 4-byte count, so it sits at offset 12 on 32-bit and 16 on
        // 64-bit.
        Marshal.WriteIntPtr(blob, 8 + IntPtr.Size, paramsMem);

        var handler = new ActivationHandler();
        IActivateAudioInterfaceAsyncOperation op;
        ActivateAudioInterfaceAsync(
            ProcessLoopbackDevice,
            typeof(IAudioClient).GUID,
            blob,
            handler,
            out op);
        // Five seconds bounds a completion callback that never arrives; the timeout then becomes
        // exit code 3.
        if (!handler.Done.WaitOne(5000))
        {
            throw new TimeoutException("activation timed out");
        }
        int hr;
        object result;
        // The completion only signals; the real HRESULT must be read here, and a nonzero one is
        // rethrown as an exception.
        op.GetActivateResult(out hr, out result);
        if (hr != 0) Marshal.ThrowExceptionForHR(hr);
        return (IAudioClient)result;
    }

    // COM callback object must be agile.
    [ComVisible(true)]
    class ActivationHandler : IActivateAudioInterfaceCompletionHandler, IAgileObject
    {
        public readonly ManualResetEvent Done = new ManualResetEvent(false);
        /// <summary>
        /// Only Done is set here, so result handling stays on the thread that started activation.
        /// </summary>
        public void ActivateCompleted(IActivateAudioInterfaceAsyncOperation operation) { Done.Set(); }
    }
}

// ---------- WASAPI COM surface ----------
[ComImport, Guid("72A22D78-CDE4-431D-B8CC-843A71199B6D"),
 InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IActivateAudioInterfaceAsyncOperation
{
    void GetActivateResult(
        out int activateResult,
        [MarshalAs(UnmanagedType.IUnknown)] out object activatedInterface);
}

[ComImport, Guid("41D949AB-9862-444A-80F6-C261334DA5EB"),
 InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IActivateAudioInterfaceCompletionHandler
{
    void ActivateCompleted(IActivateAudioInterfaceAsyncOperation activateOperation);
}

// Marker only: tells COM the handler may be called from any thread.
[ComImport, Guid("94EA2B94-E9CC-49E0-C0FF-EE64CA8F5B90"),
 InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IAgileObject
{
}

// Uncalled methods are declared too, so the called ones land in their
// vtable slots.
[ComImport, Guid("1CB9AD4C-DBFA-4C32-B178-C2F568A703B2"),
 InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IAudioClient
{
    void Initialize(int shareMode, uint streamFlags, long bufferDuration,
        long periodicity, IntPtr format, IntPtr audioSessionGuid);
    void GetBufferSize(out uint bufferFrames);
    void GetStreamLatency(out long latency);
    void GetCurrentPadding(out uint paddingFrames);
    void IsFormatSupported(int shareMode, IntPtr format, out IntPtr closestMatch);
    void GetMixFormat(out IntPtr format);
    void GetDevicePeriod(out long defaultPeriod, out long minimumPeriod);
    void Start();
    void Stop();
    void Reset();
    void SetEventHandle(IntPtr eventHandle);
    void GetService(ref Guid riid,
        [MarshalAs(UnmanagedType.IUnknown)] out object service);
}

[ComImport, Guid("C8ADBD64-E71E-48A0-A4DE-185C395CD317"),
 InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IAudioCaptureClient
{
    void GetBuffer(out IntPtr data, out uint framesToRead, out uint bufferFlags,
        out ulong devicePosition, out ulong qpcPosition);
    void ReleaseBuffer(uint framesRead);
    void GetNextPacketSize(out uint framesInNextPacket);
}

// WAVEFORMATEX: 18 bytes, no padding.
[StructLayout(LayoutKind.Sequential, Pack = 1)]
struct WaveFormatEx
{
    public ushort wFormatTag;
    public ushort nChannels;
    public uint nSamplesPerSec;
    public uint nAvgBytesPerSec;
    public ushort nBlockAlign;
    public ushort wBitsPerSample;
    public ushort cbSize;
}
