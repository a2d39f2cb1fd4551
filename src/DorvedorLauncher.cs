/*
 * Declares the launcher's lifecycle and download-result enums, the two game executable names, and
 * the delegate and interface contracts for device-profile posting and signing, crash-report
 * sending, and macro transport, memory and stop reasons, with no behavior of their own.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TorriTec.Launcher
{
    /// <summary>
    /// Starting is the first member, so it is the default value of an unassigned LauncherState
    /// field.
    /// </summary>
    internal enum LauncherState
    {
        Starting,
        Checking,
        Updating,
        Ready,
        Launching,
        Failed
    }

    internal enum RangeResult
    {
        Succeeded,
        FallbackSingleStream,
        HashMismatch
    }

    internal static class GameImage
    {
        internal const string LegacyName = "AMo.exe";
        internal const string BrandedName = "dorvedor.exe";
    }

    internal delegate DeviceProfilePostResult DeviceProfilePost(byte[] body, int timeoutMilliseconds, string deviceKeyId);

    internal interface ICrashReportHttpClient
    {
        Task<CrashReportHttpResponse> SendAsync(CrashReportHttpRequest request, IProgress<int> progress, CancellationToken cancellationToken);
    }

    internal delegate Task<string> CrashReportSendHandler(CrashReportPackage package, IProgress<CrashReportSendProgress> progress, CancellationToken cancellationToken);

    public interface IMacroTransport : IDisposable
    {
        MacroFeedback Read();
        void Publish(uint sequence, byte[] dikKeys);
        void Heartbeat();
    }

    public interface IMacroMemory : IDisposable
    {
        bool IsAlive { get; }
        byte[] Read(int offset, int count);
        void Write(int offset, byte[] data);
    }

    /// <summary>
    /// The callback maps SPKI bytes to the message bytes, so the message can be built from the key;
    /// the key comes back through deviceSpki.
    /// </summary>
    internal delegate byte[] DeviceProfileSign(Func<byte[], byte[]> messageForDeviceSpki, out byte[] deviceSpki);

    public interface IMacroConsumableTransport
    {
        void PublishConsumable(uint sequence, int slot, uint item, uint worldEpoch, uint quantity);
    }

    /// <summary>
    /// None is the first member and thus the default value.
    /// </summary>
    public enum MacroStopReason
    {
        None,
        TextInput,
        WorldUnavailable,
        Disconnected,
        AckTimeout,
        TransportError,
        MenuUnavailable,
        ProfileChanged,
        AutomationBusy,
        AutomationUncertain
    }
}
