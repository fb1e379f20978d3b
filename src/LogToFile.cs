/*
 * Copies Unity log output into a file and drops plain messages unless maintenance mode is on.
 * OnEnable opens the writer, hooks the threaded log callback and writes header lines about the
 * build and the hardware. writeLogMessage filters each message and writes it under a lock.
 * OnDisable unhooks the callback and closes the writer under the same lock.
 */
using UnityEngine;
using System.IO;
using System.Threading;

public class LogToFile : MonoBehaviour
{
    private StreamWriter fileWriter;
    private Mutex fileMutex = new Mutex(false);

    private bool detailedLogging = false;

    private void OnEnable()
    {
        detailedLogging = GaltedorLog.MaintenanceModeEnabled;
        // The path is relative to the working directory, and this constructor overwrites an
        // existing file, so each run starts a fresh log; AutoFlush pushes every line out at once.
        fileWriter = new StreamWriter("galtedor.log");
        fileWriter.AutoFlush = true;
        Application.logMessageReceivedThreaded += writeLogMessage;
        // The header lines carry the essential mark so they are kept even in compact mode.
        writeLogMessage(GaltedorLog.MarkEssential("Application start"), null, LogType.Log);
        writeLogMessage(GaltedorLog.MarkEssential("GALTEDOR version: " + GaltedorVersion.VERSION), null, LogType.Log);
        writeLogMessage(GaltedorLog.MarkEssential("Log detail mode: " + (detailedLogging ? "maintenance/full" : "compact")), null, LogType.Log);
        writeLogMessage(GaltedorLog.MarkEssential($"Hardware system: operatingSystem=\"{SystemInfo.operatingSystem}\" deviceModel=\"{SystemInfo.deviceModel}\" processor=\"{SystemInfo.processorType}\" processorCount={SystemInfo.processorCount} systemMemoryMB={SystemInfo.systemMemorySize}"), null, LogType.Log);
        writeLogMessage(GaltedorLog.MarkEssential($"Hardware graphics: device=\"{SystemInfo.graphicsDeviceName}\" type={SystemInfo.graphicsDeviceType} vendor=\"{SystemInfo.graphicsDeviceVendor}\" vendorId={SystemInfo.graphicsDeviceVendorID} version=\"{SystemInfo.graphicsDeviceVersion}\" memoryMB={SystemInfo.graphicsMemorySize} multiThreaded={SystemInfo.graphicsMultiThreaded} shaderLevel={SystemInfo.graphicsShaderLevel} computeShaders={SystemInfo.supportsComputeShaders} instancing={SystemInfo.supportsInstancing} screen={Screen.width}x{Screen.height}"), null, LogType.Log);
    }

    private void OnDisable()
    {
        Application.logMessageReceivedThreaded -= writeLogMessage;
        // Unhooking first and then closing under the lock lets a write that is already running
        // finish before the close; any later write finds a null writer.
        lock (fileMutex)
        {
            fileWriter?.Close();
            fileWriter = null;
        }
    }

    private void writeLogMessage(string message, string stackTrace, LogType type)
    {
        bool isEssential = GaltedorLog.TryUnwrapEssential(message, out string displayMessage);
        // In compact mode only plain Log messages without the mark are dropped; warnings, errors,
        // asserts and exceptions are always written, each followed by its stack trace.
        if (!detailedLogging && type == LogType.Log && !isEssential)
        {
            return;
        }

        lock (fileMutex)
        {
            try
            {
                // A null writer after OnDisable ends the call early, and an
                // ObjectDisposedException from a write that races with disposal is swallowed.
                if (fileWriter == null) return;
                fileWriter.WriteLine($"{System.DateTime.Now} {type}: {displayMessage}");
                if (type != LogType.Log) fileWriter.WriteLine(stackTrace);
            }
            catch (System.ObjectDisposedException) { }
        }
    }
}
