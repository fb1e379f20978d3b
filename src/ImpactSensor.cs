/*
 * Collects impact signals from up to three inputs (a sensor board on a serial port, a separate
 * trigger receiver on another serial port, or UDP packets) and hands at most one pending impact at
 * a time to the Unity main thread. Background threads started from Start according to InputMode
 * probe and listen, and the first input to become ready claims winnerSource, after which the other
 * loops exit. Each accepted impact releases a one-slot semaphore that Update polls every frame
 * before firing MyImpactCallback, while BeginImpactLock and EndImpactLockAndClear discard impacts
 * during hit processing. For the sensor board it runs arduino-cli to install the board core, list
 * boards and flash firmware once the GUI confirms, and it keeps a 1 to 10 sensitivity value in
 * step with WebView settings through a locked message queue. OnApplicationQuit sets the shutdown
 * flag and joins both threads.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Debug = UnityEngine.Debug;


/// <summary>
/// Unity calls Start, Update and OnApplicationQuit on the main thread, while the probing and
/// listening loops run on background threads and share state with it through the locks and flags
/// below.
/// </summary>
public class ImpactSensor : Singleton<ImpactSensor> {

    /// <summary>
    /// Auto starts both the UDP listener and the serial worker, which tries the trigger receiver
    /// before the sensor board; each other value starts just one input path.
    /// </summary>
    public enum ImpactInputMode {
        Auto,
        Arduino,
        TriggerSerial,
        Udp
    }

    [Header("Impact Input")]
    public ImpactInputMode InputMode = ImpactInputMode.Auto;

    [Header("Trigger Serial")]
    public int TriggerSerialBaudRate = 115200;
    /// <summary>
    /// Pause between full port scans in TriggerSerial mode.
    /// </summary>
    public int TriggerSerialRetryDelayMs = 250;
    /// <summary>
    /// In Auto mode, the wait after an unsuccessful trigger receiver scan before the sensor path
    /// starts; zero or less skips the wait.
    /// </summary>
    public int TriggerToArduinoDelayMs = 250;

    [Header("UDP Trigger")]
    public int UdpTriggerPort = 45454;

    /// <summary>
    /// Initial count 0 and maximum 1, so at most one impact is ever waiting; a second Release
    /// before Update takes the first throws SemaphoreFullException, and that impact is dropped.
    /// </summary>
    Semaphore impactSemaphore = new Semaphore(0,1);
    /// <summary>
    /// Guards impactInputLocked together with releasing and draining impactSemaphore, so an impact
    /// cannot be queued between locking and draining.
    /// </summary>
    readonly object impactInputLock = new object();
    /// <summary>
    /// Guards winnerSource, which is read and written from both input threads.
    /// </summary>
    readonly object winnerLock = new object();
    /// <summary>
    /// Set once the first UDP impact packet has been used as the ready signal; later packets count
    /// as impacts.
    /// </summary>
    bool udpReadySynthesized = false;
    /// <summary>
    /// Polled by every loop; once true, each thread winds down at its next check.
    /// </summary>
    bool shutdownThreads = false;
    Thread serialWorkerThread = null;
    Thread udpTriggerThread = null;
    /// <summary>
    /// While true, TriggerImpact logs and discards impacts instead of queueing them.
    /// </summary>
    bool impactInputLocked = false;

    /// <summary>
    /// Which input claimed the session. It is set only from None and never cleared here, so the
    /// losing loops stop and only the winner keeps listening.
    /// </summary>
    enum WinnerSource {
        None,
        Arduino,
        TriggerSerial,
        Udp
    }
    WinnerSource winnerSource = WinnerSource.None;

    // public to be available through the inspector
    public bool SerialPortFound = false;        // if teh arduino device could be succesfully opened
    /// <summary>
    /// Set on every raw impact, including suppressed ones, and reset to false when the first UDP
    /// packet is used as the ready signal.
    /// </summary>
    public bool ImpactReceived = false;         // if a single impact was received from an open serial port
    /// <summary>
    /// Also set by a non-zero exit from board listing; the next pass of the sensor search then sets
    /// shutdownThreads, which stops the UDP and trigger loops as well.
    /// </summary>
    public bool HasError = false;               // if arduino-cli report an error during the flashing process
    /// <summary>
    /// While non-null, the sensor search waits for FlashingOk instead of scanning ports.
    /// </summary>
    public string PortWaitingToFlash = null;    // the port that the arduino-cli should try to flash
    public bool FlashingOk = false;             // if user confirmed that flashing should continue
    /// <summary>
    /// Appended to on every arduino-cli run and never cleared here; each run starts with a
    /// separator line and the command arguments.
    /// </summary>
    public string ArduinoCliOutput = "";        // the full output that arduino-cli printed

    public delegate void ImpactCallback();
    /// <summary>
    /// Invoked on the main thread from Update for queued impacts, or directly on the caller's
    /// thread by FakeInvoke.
    /// </summary>
    public event ImpactCallback MyImpactCallback;

    /// <summary>
    /// 600 ms between keepalive lines to the sensor board.
    /// </summary>
    TimeSpan keepaliveInterval = new TimeSpan(0, 0, 0, 0, 600);
    /// <summary>
    /// Starts at DateTime's default value, which is earlier than now, so the first open schedules
    /// the first keepalive one interval after connecting.
    /// </summary>
    DateTime nextKeepalive;
    /// <summary>
    /// Kept within 1..10 by SetSensorSensitivity; 10 is used until settings or a flash reset change
    /// it.
    /// </summary>
    int sensorSensitivity = 10;
    const int DefaultSensitivityAfterFirmwareFlash = 4;
    /// <summary>
    /// True when the last marked port sent the expected hello but reported another firmware
    /// version, so a successful flash should reset sensitivity to 4; false when the port was marked
    /// for any other reason.
    /// </summary>
    bool resetSensitivityAfterFirmwareFlash = false;
    /// <summary>
    /// Set after such a flash succeeds and consumed when the port opens and settings are
    /// subscribed, which is where the reset is published and reported.
    /// </summary>
    bool pendingSensitivityResetAfterFirmwareFlash = false;
    WebView subscribedWebView = null;
    /// <summary>
    /// Null if the scene has none, in which case settings sync is skipped and an error is logged
    /// when the sensor board opens.
    /// </summary>
    WebView sceneWebView = null;
    bool subscribedToSettingsChange = false;
    readonly object calibrationLock = new object();
    /// <summary>
    /// setSensitivity lines produced from settings changes and drained by the sensor loop before
    /// each read; always accessed under calibrationLock.
    /// </summary>
    readonly Queue<string> calibrationMessages = new Queue<string>();

    /// <summary>
    /// The first line the sensor board must send after opening; it is compared exactly, without
    /// trimming or ignoring case.
    /// </summary>
    const string ArduinoHello = "GALTEDOR impact sensor";
    /// <summary>
    /// A different second line marks the port for flashing; this comparison trims the line and
    /// ignores case.
    /// </summary>
    const string ArduinoExpectedVersion = "version 3.0";
    const string ArduinoReady = "GALTEDOR impact sensor ready";
    /// <summary>
    /// The receiver's first line; both trigger lines are compared trimmed and case-insensitive.
    /// </summary>
    const string TriggerSerialHello = "Initializing GALTEDOR impact receiver";
    const string TriggerSerialReady = "GALTEDOR impact receiver ready";
    /// <summary>
    /// Prefixes that IsImpactLine accepts from every input, ignoring case.
    /// </summary>
    const string ImpactCommand = "impact";
    const string ImpactCommand_I00 = "I00";

    /// <summary>
    /// Logs the configuration, looks up the WebView, then starts the threads, so the reference is
    /// in place before the serial worker can open the sensor board.
    /// </summary>
    public void Start() {
        GaltedorLog.Essential($"Impact sensor inputs starting: mode={InputMode} triggerSerialBaud={TriggerSerialBaudRate} triggerRetry={TriggerSerialRetryDelayMs}ms triggerToArduinoDelay={TriggerToArduinoDelayMs}ms udpPort={UdpTriggerPort} sensitivity={sensorSensitivity}");
        // Looked up here on the main thread; the serial worker only reads the stored reference.
        sceneWebView = UnityEngine.Object.FindFirstObjectByType<WebView>();
        StartRequestedInputs();
    }

    /// <summary>
    /// Runs every frame on the main thread. WaitOne(0) takes the single queued impact without
    /// blocking, so at most one callback fires per frame; the impact is taken even when no handler
    /// is attached, and then nothing is invoked.
    /// </summary>
    public void Update() {
        if (impactSemaphore.WaitOne(0)) {
            if (MyImpactCallback != null) {
                DetectionPerformanceLog.Add("impact propagate");
                GaltedorLog.Essential("Impact accepted and propagated");
                MyImpactCallback();
            }
        }
    }

    /// <summary>
    /// Called when hit processing starts. Setting the flag and draining under the same lock means
    /// no impact can slip in between the two steps, and any impact waiting from before is
    /// discarded.
    /// </summary>
    public void BeginImpactLock() {
        lock (impactInputLock) {
            impactInputLocked = true;
            ClearPendingImpactUnsafe();
        }
        DetectionPerformanceLog.Add("impact lock started");
        GaltedorLog.Essential("Impact input locked for active hit processing");
    }

    /// <summary>
    /// Drains before unlocking, inside the lock, so when input reopens the queue is empty and only
    /// impacts arriving after this call reach Update.
    /// </summary>
    public void EndImpactLockAndClear() {
        lock (impactInputLock) {
            ClearPendingImpactUnsafe();
            impactInputLocked = false;
        }
        DetectionPerformanceLog.Add("impact lock released");
        GaltedorLog.Essential("Pending impact cleared; impact input unlocked");
    }

    /// <summary>
    /// The caller must hold impactInputLock. It repeats WaitOne(0) until the semaphore is empty;
    /// with a maximum count of 1, at most one of those waits succeeds.
    /// </summary>
    private void ClearPendingImpactUnsafe() {
        while (impactSemaphore.WaitOne(0)) {
        }
    }

    /// <summary>
    /// Fires the handlers at once on the calling thread, bypassing the semaphore, the impact lock
    /// and winner selection.
    /// </summary>
    public void FakeInvoke() {
        if (MyImpactCallback != null) {
            MyImpactCallback();
        }
    }

    /// <summary>
    /// Unsubscribes the settings handler first so no more config messages are queued, then signals
    /// both threads and waits for them. Join blocks until each loop reaches its next shutdown
    /// check, which can take as long as a pending read timeout, a sleep or a running arduino-cli
    /// command.
    /// </summary>
    public void OnApplicationQuit() {
        GaltedorLog.Essential("Stopping impact sensor inputs");
        if (subscribedWebView != null && subscribedToSettingsChange) {
            subscribedWebView.OnSettingsChange -= OnSettingsChange;
            subscribedToSettingsChange = false;
            subscribedWebView = null;
        }
        shutdownThreads = true;
        if (serialWorkerThread != null) {
            serialWorkerThread.Join();
            serialWorkerThread = null;
        }

        if (udpTriggerThread != null) {
            udpTriggerThread.Join();
            udpTriggerThread = null;
        }
    }

    /// <summary>
    /// Auto falls into the default branch and starts both inputs; start order does not pick the
    /// winner, which is whichever input calls SetWinner first.
    /// </summary>
    private void StartRequestedInputs() {
        switch (InputMode) {
            case ImpactInputMode.Arduino:
                StartSerialWorkerThread();
                break;
            case ImpactInputMode.TriggerSerial:
                StartSerialWorkerThread();
                break;
            case ImpactInputMode.Udp:
                StartUdpThread();
                break;
            default:
                StartUdpThread();
                StartSerialWorkerThread();
                break;
        }
    }

    /// <summary>
    /// A second call does nothing while the thread reference is set; background threads do not keep
    /// the process alive.
    /// </summary>
    private void StartSerialWorkerThread() {
        if (serialWorkerThread == null) {
            serialWorkerThread = new Thread(serialWorkerThreadFunction);
            serialWorkerThread.IsBackground = true;
            serialWorkerThread.Start();
        }
    }

    private void StartUdpThread() {
        if (udpTriggerThread == null) {
            udpTriggerThread = new Thread(udpTriggerThreadFunction);
            udpTriggerThread.IsBackground = true;
            udpTriggerThread.Start();
        }
    }

    /// <summary>
    /// True once any input has claimed the session; probing loops use it to stop searching.
    /// </summary>
    private bool HasWinner() {
        lock (winnerLock) {
            return winnerSource != WinnerSource.None;
        }
    }

    /// <summary>
    /// Lets the winning input keep its loop running while every other listener exits.
    /// </summary>
    private bool HasOtherWinner(WinnerSource source) {
        lock (winnerLock) {
            return winnerSource != WinnerSource.None && winnerSource != source;
        }
    }

    /// <summary>
    /// Only the first caller changes winnerSource; later calls, including repeated ones from the
    /// winner, change nothing and log nothing.
    /// </summary>
    private void SetWinner(WinnerSource source, string sourceName) {
        bool changed = false;
        lock (winnerLock) {
            if (winnerSource == WinnerSource.None) {
                winnerSource = source;
                changed = true;
            }
        }
        if (changed) {
            DetectionPerformanceLog.Add("impact winner:" + sourceName);
            GaltedorLog.Essential($"Impact input source selected: {sourceName}");
        }
    }

    /// <summary>
    /// Runs on an input thread. It claims the session for this source if no source has it yet, then
    /// queues the impact unless hit processing is locked or an impact is already waiting; in both
    /// of those cases the impact is logged and dropped, not deferred.
    /// </summary>
    private void TriggerImpact(WinnerSource source, string sourceName) {
        SetWinner(source, sourceName);
        DetectionPerformanceLog.Add("impact raw:" + sourceName);
        Debug.Log($"Raw impact received via {sourceName}");
        ImpactReceived = true;
        lock (impactInputLock) {
            if (impactInputLocked) {
                DetectionPerformanceLog.Add("impact suppressed locked:" + sourceName);
                GaltedorLog.Essential($"Impact suppressed while hit processing is locked: {sourceName}");
                return;
            }
            try {
                impactSemaphore.Release();
                DetectionPerformanceLog.Add("impact queued:" + sourceName);
                GaltedorLog.Essential($"Impact queued via {sourceName}");
            } catch (SemaphoreFullException) {
                DetectionPerformanceLog.Add("impact suppressed queued:" + sourceName);
                GaltedorLog.Essential($"Impact suppressed because one impact is already queued: {sourceName}");
            }
        }
    }

    /// <summary>
    /// Trims first, so a trailing carriage return or spaces do not matter, then accepts any line
    /// starting with either command word, ignoring case. For example, " Impact\r" trims to "Impact"
    /// and matches, "I00 7" matches, and null or empty returns false.
    /// </summary>
    private static bool IsImpactLine(string line) {
        if (string.IsNullOrEmpty(line)) {
            return false;
        }

        line = line.Trim();
        bool isImpact = line.StartsWith(ImpactCommand, StringComparison.OrdinalIgnoreCase) ||
            line.StartsWith(ImpactCommand_I00, StringComparison.OrdinalIgnoreCase);
        if (isImpact) {
            GaltedorLog.Essential($"read ImpactLine #{line}#");
        }
        return isImpact;
    }

    /// <summary>
    /// Dispatches by mode; in Udp mode nothing runs and the thread simply ends, though
    /// StartRequestedInputs does not start it in that mode.
    /// </summary>
    private void serialWorkerThreadFunction() {
        switch (InputMode) {
            case ImpactInputMode.Arduino:
                RunArduinoMode();
                break;
            case ImpactInputMode.TriggerSerial:
                RunTriggerSerialMode();
                break;
            case ImpactInputMode.Auto:
                RunAutoSerialMode();
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Probes the trigger receiver once, skipping ports that arduino-cli lists as sensor boards,
    /// and listens on it if found; otherwise it waits TriggerToArduinoDelayMs and runs the sensor
    /// path. Every path returns, so the loop acts as one guarded pass, and the checks between steps
    /// stop early on shutdown or when UDP has already won.
    /// </summary>
    private void RunAutoSerialMode() {
        while (!shutdownThreads && !HasWinner()) {
            // Runs arduino-cli board list; a non-zero exit sets HasError, which later stops the
            // sensor search.
            HashSet<string> arduinoPorts = GetArduinoPortNameSet();
            SerialPort triggerSerialPort = FindTriggerSerialPortOnce(arduinoPorts);
            if (triggerSerialPort != null) {
                RunTriggerSerialLoop(triggerSerialPort);
                return;
            }
            if (shutdownThreads || HasWinner()) {
                return;
            }
            if (TriggerToArduinoDelayMs > 0) {
                Thread.Sleep(TriggerToArduinoDelayMs);
            }
            if (shutdownThreads || HasWinner()) {
                return;
            }
            RunArduinoMode();
            return;
        }
    }

    /// <summary>
    /// Rescans all ports every TriggerSerialRetryDelayMs until a receiver answers, shutdown is
    /// requested, or another input wins.
    /// </summary>
    private void RunTriggerSerialMode() {
        while (!shutdownThreads && !HasWinner()) {
            SerialPort selectedPort = FindTriggerSerialPortOnce(null);
            if (selectedPort != null) {
                RunTriggerSerialLoop(selectedPort);
                return;
            }
            Thread.Sleep(TriggerSerialRetryDelayMs);
        }
    }

    /// <summary>
    /// Owns the port from here on, and the finally block closes and disposes it on every exit path.
    /// The 250 ms read timeout makes the loop recheck shutdown and the winner at least four times a
    /// second. A timeout continues the loop, while IO, invalid-state and other errors end it,
    /// leaving no listener for this source.
    /// </summary>
    private void RunTriggerSerialLoop(SerialPort selectedPort) {
        try {
            selectedPort.NewLine = "\n";
            selectedPort.ReadTimeout = 250;
            selectedPort.WriteTimeout = 250;
            SerialPortFound = true;
            // Claims the session as soon as the receiver is ready, before any impact, so the UDP
            // and sensor loops stand down.
            SetWinner(WinnerSource.TriggerSerial, "TriggerSerial");
            GaltedorLog.Essential($"GALTEDOR trigger serial ready on {selectedPort.PortName}");

            while (!shutdownThreads && selectedPort.IsOpen && !HasOtherWinner(WinnerSource.TriggerSerial)) {
                try {
                    string line = selectedPort.ReadLine();
                    if (IsImpactLine(line)) {
                        TriggerImpact(WinnerSource.TriggerSerial, "TriggerSerial");
                    }
                }
                catch (TimeoutException) {
                    // keep listening
                }
                catch (System.IO.IOException e) {
                    Debug.LogError($"Trigger serial IO error, stopping listener: {e}");
                    return;
                }
                catch (InvalidOperationException e) {
                    Debug.LogError($"Trigger serial invalid state, stopping listener: {e}");
                    return;
                }
                catch (Exception e) {
                    Debug.LogError($"Unexpected error in trigger serial loop: {e}");
                    return;
                }
            }
        } finally {
            try {
                if (selectedPort.IsOpen) {
                    selectedPort.Close();
                }
                selectedPort.Dispose();
                GaltedorLog.Essential("Trigger serial closed");
            } catch {}
        }
    }

    /// <summary>
    /// Runs on the serial worker right after the sensor port opens and subscribes only once.
    /// Sensitivity is settled here before QueueSensorSensitivity, so the first setSensitivity sent
    /// to the device carries the post-flash default, the stored setting, or the built-in 10, in
    /// that order of preference.
    /// </summary>
    private void SubscribeToSettingsAfterArduinoOpen() {
        if (subscribedToSettingsChange) {
            return;
        }

        WebView webView = sceneWebView;
        if (webView == null) {
            Debug.LogError("ImpactSensor could not find WebView after Arduino open - settings not available");
            return;
        }

        subscribedWebView = webView;

        if (pendingSensitivityResetAfterFirmwareFlash) {
            SetSensorSensitivity(DefaultSensitivityAfterFirmwareFlash, "firmware-flash");

            // Writes the reset value into the last settings object when it is a JObject and
            // republishes it through SettingsBus, so other subscribers see the same value as the
            // device.
            JObject resetSettings = webView.LastSettingsArgs as JObject;
            if (resetSettings != null) {
                resetSettings["sensorSensitivity"] = DefaultSensitivityAfterFirmwareFlash;
                SettingsBus.Publish(resetSettings);
            }

            // Tells the page that sensitivity was reset and that a firmware flash was the reason.
            webView.SendMessageToBrowser(
                "sensorSensitivityReset",
                new Dictionary<string, object> {
                    { "sensorSensitivity", DefaultSensitivityAfterFirmwareFlash },
                    { "reason", "firmwareFlash" }
                },
                false);

            pendingSensitivityResetAfterFirmwareFlash = false;
            GaltedorLog.Essential($"Firmware updated successfully; sensor sensitivity reset to {DefaultSensitivityAfterFirmwareFlash}");
        }
        else if (webView.LastSettingsArgs != null) {
            ApplySensorSensitivityFromSettings(webView.LastSettingsArgs, "stored-after-open");
        }
        else {
            GaltedorLog.Essential("ImpactSensor found no stored settings after Arduino open - keeping default sensitivity " + sensorSensitivity);
        }

        webView.OnSettingsChange += OnSettingsChange;
        subscribedToSettingsChange = true;
    }

    /// <summary>
    /// Reads sensorSensitivity as an int. A missing key or an unconvertible value throws, is
    /// logged, and returns false, so callers skip queueing.
    /// </summary>
    private bool ApplySensorSensitivityFromSettings(JToken args, string reason) {
        try {
            int value = args["sensorSensitivity"].ToObject<int>();
            SetSensorSensitivity(value, reason);
            return true;
        }
        catch (Exception e) {
            GaltedorLog.Essential($"Unable to parse sensorSensitivity");
            Debug.LogException(e);
            return false;
        }
    }

    /// <summary>
    /// Clamps into 1..10, so for example 0 becomes 1 and 15 becomes 10. It only changes the stored
    /// value; sending it to the device needs QueueSensorSensitivity.
    /// </summary>
    private void SetSensorSensitivity(int value, string reason) {
        if (value < 1) {
            value = 1;
        }
        if (value > 10) {
            value = 10;
        }

        sensorSensitivity = value;
        GaltedorLog.Essential($"Impact sensor sensitivity set to {sensorSensitivity}; reason={reason}");
    }

    /// <summary>
    /// Snapshots the current value into a command such as "setSensitivity 4"; the sensor loop sends
    /// it on its next pass.
    /// </summary>
    private void QueueSensorSensitivity(string reason) {
        string message = $"setSensitivity {sensorSensitivity}";
        lock (calibrationLock) {
            calibrationMessages.Enqueue(message);
        }
        GaltedorLog.Essential($"Queued sensor config ({reason}): {message}");
    }

    /// <summary>
    /// The full sensor path on the serial worker: install the board core, search for or flash the
    /// device, open it, sync settings, then loop sending keepalives and queued config while reading
    /// impact lines. Once a port is found, the finally block closes and disposes it on every exit.
    /// </summary>
    private void RunArduinoMode() {
        Thread.Sleep(250);
        
        // A failed install sets HasError, so findArduinoSerialPort stops on its first pass and
        // also sets shutdownThreads.
        prepareArduinoCli();

        if (shutdownThreads || HasWinner()) {
            return;
        }

        SerialPort port = findArduinoSerialPort();

        if (port == null) {
            Debug.LogError("No GALTEDOR impact sensor found.");
            return;
        }
        
        try {
            // findArduinoSerialPort returns a port that is already open, so this open runs only if
            // it was closed in between.
            if (!port.IsOpen) {
                try {
                    port.Open();
                } catch (Exception e) {
                    Debug.LogError($"Failed to open serial port: {e}");
                    return;
                }
            }

            port.NewLine = "\n";
            // Replaces the 1000 ms set during detection. With at most 250 ms per read, a keepalive
            // due every 600 ms, or a queued config line, goes out within about one read timeout of
            // being due.
            port.ReadTimeout = 250;   // ms
            port.WriteTimeout = 250;
            // Drops config messages left from an earlier connection before the current value is
            // queued.
            lock (calibrationLock) {
                calibrationMessages.Clear();
            }

            SubscribeToSettingsAfterArduinoOpen();

            QueueSensorSensitivity("arduino-open");

            SerialPortFound = true;
            SetWinner(WinnerSource.Arduino, "Arduino");

            if (nextKeepalive < DateTime.UtcNow) {
                nextKeepalive = DateTime.UtcNow + keepaliveInterval;
            }
            // Each pass sends a keepalive if one is due, flushes every queued config line, then
            // waits up to 250 ms for one line; a timeout just starts the next pass.
            while (!shutdownThreads && port.IsOpen && !HasOtherWinner(WinnerSource.Arduino)) {
                try {
                    if (DateTime.UtcNow >= nextKeepalive) {
                        port.WriteLine("keepalive");
                        nextKeepalive = DateTime.UtcNow + keepaliveInterval;
                    }

                    // Dequeues under the lock but writes outside it, so the settings handler is
                    // never held up by serial IO.
                    while (true) {
                        string configMessage = null;
                        lock (calibrationLock) {
                            if (calibrationMessages.Count > 0) {
                                configMessage = calibrationMessages.Dequeue();
                            }
                        }
                        if (configMessage == null) {
                            break;
                        }
                        GaltedorLog.Essential($"Sending sensor config: {configMessage}");
                        port.WriteLine(configMessage);
                    }

                    var line = port.ReadLine();
 
                    if (IsImpactLine(line)) {
                        TriggerImpact(WinnerSource.Arduino, "Arduino");
                    }
                }
                catch (TimeoutException) {
                    // keep listening
                }
                catch (System.IO.IOException e) {
                    Debug.LogError($"Serial IO error, stopping listener: {e}");
                    return;
                }
                catch (InvalidOperationException e) {
                    Debug.LogError($"Serial port invalid state, stopping listener: {e}");
                    return;
                }
                catch (Exception e) {
                    Debug.LogError($"Unexpected error in serial loop: {e}");
                    return;
                }
            }
        } finally {
            // Always clean up
            try {
                if (port.IsOpen) {
                    port.Close();
                }
                port.Dispose();
                GaltedorLog.Essential("Arduino closed");
            } catch { }
        }
    }

    /// <summary>
    /// Binds UDP on all interfaces at UdpTriggerPort with a 250 ms receive timeout, so the loop
    /// keeps rechecking shutdown and the winner. Any packet whose trimmed UTF-8 text is an impact
    /// line counts, and other packets are ignored. A bind failure is logged and ends the thread,
    /// leaving the serial path as the only input.
    /// </summary>
    private void udpTriggerThreadFunction() {
        // Matches StartRequestedInputs: only Auto and Udp modes listen.
        if (InputMode == ImpactInputMode.Arduino || InputMode == ImpactInputMode.TriggerSerial) {
            return;
        }

        UdpClient udpClient = null;

        try {
            udpClient = new UdpClient(new IPEndPoint(IPAddress.Any, UdpTriggerPort));
            udpClient.Client.ReceiveTimeout = 250;

            GaltedorLog.Essential($"UDP impact input listening on 0.0.0.0:{UdpTriggerPort}");

            while (!shutdownThreads && !HasOtherWinner(WinnerSource.Udp)) {
                try {
                    IPEndPoint remoteEndPoint = null;
                    byte[] receiveBytes = udpClient.Receive(ref remoteEndPoint);
                    string line = Encoding.UTF8.GetString(receiveBytes)?.Trim();

                    if (!IsImpactLine(line)) {
                        continue;
                    }

                    // The first impact packet is used as a readiness signal: it claims the session
                    // for UDP and marks the input as found, but it is not delivered as an impact.
                    if (!udpReadySynthesized) {
                        udpReadySynthesized = true;
                        SerialPortFound = true;
                        ImpactReceived = false;
                        SetWinner(WinnerSource.Udp, "UDP");
                        DetectionPerformanceLog.Add("impact udp ready");
                        GaltedorLog.Essential("UDP impact input ready; first impact packet was used as receiver-ready signal");
                        continue;
                    }

                    TriggerImpact(WinnerSource.Udp, "UDP");
                } catch (SocketException ex) {
                    // Receive timeouts arrive as a SocketException with TimedOut, and only those
                    // continue the loop.
                    if (ex.SocketErrorCode == SocketError.TimedOut) {
                        continue;
                    }
                    Debug.LogError($"UDP trigger socket error: {ex}");
                    break;
                } catch (ObjectDisposedException) {
                    break;
                } catch (Exception ex) {
                    Debug.LogError($"Unexpected UDP trigger error: {ex}");
                    break;
                }
            }
        } catch (Exception ex) {
            Debug.LogError($"Failed to start UDP trigger on port {UdpTriggerPort}: {ex}");
        } finally {
            try {
                udpClient?.Close();
                GaltedorLog.Essential("UDP impact input closed");
            } catch { }
        }
    }

    /// <summary>
    /// The case-insensitive comparer lets the trigger probe skip sensor ports whatever their
    /// casing.
    /// </summary>
    private HashSet<string> GetArduinoPortNameSet() {
        return new HashSet<string>(getArduinoPortNames(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Opens each port not in excludedPorts with DTR and RTS off, waits up to 5 s for the
    /// receiver's first line, then reads until the ready line. Each read has its own 5 s timeout,
    /// so a port that stops talking ends in TimeoutException. Returns the open port on success;
    /// otherwise every probed port is closed and null is returned after one scan.
    /// </summary>
    private SerialPort FindTriggerSerialPortOnce(HashSet<string> excludedPorts) {
        Debug.Log("Searching for GALTEDOR trigger serial device");

        foreach (string portName in SerialPort.GetPortNames()) {
            if (excludedPorts != null && excludedPorts.Contains(portName)) {
                Debug.Log($"Skipping trigger serial probe on Arduino port {portName}");
                continue;
            }

            // Checked for each port, so a long scan stops once another input wins.
            if (shutdownThreads || HasWinner()) {
                return null;
            }

            SerialPort port = null;
            try {
                Debug.Log($"Trying trigger serial port {portName}");

                port = new SerialPort(portName, TriggerSerialBaudRate);
                port.DtrEnable = false;   // prevent reset
                port.RtsEnable = false;
                port.NewLine = "\n";
                port.ReadTimeout = 5000;
                port.WriteTimeout = 250;

                port.Open();

                // Throws TimeoutException after 5 s of silence; it is caught below and the next
                // port is tried.
                string hello = port.ReadLine();
                hello = hello.Trim();
                GaltedorLog.Essential($"read trigger serial port {portName} #" + hello + "#");

                if (hello.Equals(TriggerSerialHello, StringComparison.OrdinalIgnoreCase)) {
                    GaltedorLog.Essential("read ready trigger");
                    // Skips any lines between the greeting and the ready line.
                    do {
                        hello = port.ReadLine();
                        hello = hello.Trim();
                        GaltedorLog.Essential($"read ready trigger serial port {portName} #" + hello + "#");
                    } while (!hello.Equals(TriggerSerialReady, StringComparison.OrdinalIgnoreCase));

                    GaltedorLog.Essential($"Found GALTEDOR trigger serial device on {portName}");
                    return port;
                }

                // The port answered with something else, so it is released and can be used
                // elsewhere.
                port.Close();
                port.Dispose();
                Debug.Log($"Trigger serial probe failed on {portName}");

            } catch (TimeoutException e) {
                Debug.Log($"Timeout opening trigger serial {portName}: {e.Message}");
                try {
                    if (port != null) {
                        if (port.IsOpen) {
                            port.Close();
                        }
                        port.Dispose();
                    }
                } catch { }
            } catch (System.IO.IOException e) {
                try {
                    if (port != null) {
                        if (port.IsOpen) {
                            port.Close();
                        }
                        port.Dispose();
                    }
                } catch { }
                Debug.Log($"Error opening trigger serial {portName}: {e.Message}");
            } catch (UnauthorizedAccessException e) {
                try {
                    if (port != null) {
                        if (port.IsOpen) {
                            port.Close();
                        }
                        port.Dispose();
                    }
                } catch { }
                Debug.Log($"Access denied opening trigger serial {portName}: {e.Message}");
            } catch (Exception e) {
                try {
                    if (port != null) {
                        if (port.IsOpen) {
                            port.Close();
                        }
                        port.Dispose();
                    }
                } catch { }
                Debug.Log($"Unexpected error opening trigger serial {portName}: {e.Message}");
            }
        }

        return null;
    }


    // Prepare the arduino-cli for flashing
    private void prepareArduinoCli() {
        // Blocks the serial worker until the command exits.
        runArduinoCli("core install arduino:samd");
    }

    // write the given message to ArduinoCliOutput, and log it
    private void writeArduinoCliOutput(string msg, bool essential = false) {
        // Trims the message and drops it if empty, so blank lines never reach the log or
        // ArduinoCliOutput.
        msg = msg?.Trim();
        if (!string.IsNullOrEmpty(msg)) {
            ArduinoCliOutput += msg + "\n";
            if (essential) {
                GaltedorLog.Essential("arduino-cli: " + msg);
            } else {
                Debug.Log("arduino-cli: " + msg);
            }
        }
    }

    // the given args to arduino-cli, and return false if failed, and write the the ArduinoCliOutput
    private bool runArduinoCli(string cliArgs, bool essentialOutput = false) {
        // Blocks until arduino-cli exits. It streams stdout line by line into ArduinoCliOutput,
        // reads all of stderr after stdout ends and logs it as essential, then waits for exit. Any
        // non-zero exit code sets HasError, which nothing here clears.
        GaltedorLog.Essential("arduino-cli command started: " + cliArgs);
        Process process = getArduinoCliProcess(cliArgs, essentialOutput);

        // print the STDOUT to Unity while it is running
        while (!process.StandardOutput.EndOfStream) {
            string line = process.StandardOutput.ReadLine();
            writeArduinoCliOutput(line, essentialOutput);
        }
            
        // print the STDERR to Unity after it terminated, since we do not need to show it while it is running
        string errString = process.StandardError.ReadToEnd();
        if (!string.IsNullOrEmpty(errString)) {
            writeArduinoCliOutput("(err) " + errString, true);
        }
        process.WaitForExit();
        GaltedorLog.Essential($"arduino-cli command completed: exitCode={process.ExitCode} command={cliArgs}");

        // indicate if arduino-cli ended succesfully or have errors
        if (process.ExitCode != 0) {
            HasError = true;
            return false;
        } else {
            return true;
        }
    }

    // makes the arduino-cli list all the connected boards. Then look at the list of boards and find all the 
    // ports belonging to GALTEDOR imact sensors. Finally returns a list of tose ports.
    private string[] getArduinoPortNames() {
        // Lists boards of the given type and parses the table. After the header line naming Port,
        // Protocol, Type and Board Name, the first space-separated token of each later non-empty
        // line is kept if it starts with COM, ignoring case. For example, "COM7 serial Serial Port
        // (USB)" adds COM7.
        Process process = getArduinoCliProcess("board list -b arduino:samd:nano_33_iot");
        List<string> boardPorts = new List<string>();
        bool hasReachedBoardList = false;

        // print the STDOUT to Unity while it is running
        while (!process.StandardOutput.EndOfStream) {
            string line = process.StandardOutput.ReadLine();
            if (!string.IsNullOrEmpty(line)) {
                writeArduinoCliOutput(line);

                // intpret output, and find the relevant lines
                if (hasReachedBoardList) {
                    // Splits on single spaces; index 0 is the text before the first space, or the
                    // whole line if there is none.
                    string port = line.Split(new char[] { ' ' })[0];
                    if (port.StartsWith("COM", StringComparison.OrdinalIgnoreCase)) {
                        GaltedorLog.Essential($"arduino-cli found board on port {port}");
                        boardPorts.Add(port);
                    }
                }
                if (!hasReachedBoardList && Regex.IsMatch(line, @"Port\s+Protocol\s+Type\s+Board Name")) {
                    hasReachedBoardList = true;
                }
            }
        }

        // print the STDERR to Unity after it terminated, since we do not need to show it while it is running
        string errString = process.StandardError.ReadToEnd();
        if (!string.IsNullOrEmpty(errString)) {
            writeArduinoCliOutput("(err) " + errString);
        }
        process.WaitForExit();

        // indicate if arduino-cli ended succesfully or have errors
        if (process.ExitCode != 0) {
            // Any ports found are still returned after a failure.
            HasError = true;
        }

        return boardPorts.ToArray();
    }

    // build the right process with StartInfo for running a runArduinoCli command
    private Process getArduinoCliProcess(string cliArgs, bool essentialOutput = false) {
        // The executable and the working directory are both the sensor-flasher folder under the
        // current directory, so relative paths in commands, such as the firmware file, resolve
        // there.
        string flasherFolder = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "sensor-flasher");
        Process process = new Process {
            StartInfo = {
                FileName = System.IO.Path.Combine(flasherFolder, "arduino-cli.exe"),
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                WorkingDirectory = flasherFolder,
                Arguments = cliArgs,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            }
        };

        // The process starts before the header is written, and its output is read only after this
        // returns, so the header comes before this command's own lines in ArduinoCliOutput.
        process.Start();
        writeArduinoCliOutput("================================\n" + cliArgs, essentialOutput);
        return process;
    }

    // try to flash the sensor and return if was a succes or not
    private bool flashSensor(string portName) {
        // Uploads impact-sensor.ino.bin to the port through arduino-cli, then waits 2 s for the
        // board to restart. Returns true only on exit code 0; a failure also sets HasError, which
        // ends the search on its next pass.
        GaltedorLog.Essential($"Impact sensor firmware programming started: port={portName} targetVersion={ArduinoExpectedVersion}");
        bool flashSuccess = runArduinoCli(
            $"upload -p {portName} --fqbn arduino:samd:nano_33_iot -i impact-sensor.ino.bin -t",
            true);
        System.Threading.Thread.Sleep(2000);  // sleep some time to let the sensor restart after flashing
        GaltedorLog.Essential($"Impact sensor firmware programming completed: port={portName} success={flashSuccess}");
        return flashSuccess;
    }

    // called from the GUI
    public void OnUserConfirmedFlash() {
        // Only sets the flag; the serial worker, which checks every 500 ms, sees it and runs the
        // flash on its own thread.
        GaltedorLog.Essential($"Impact sensor firmware programming confirmed by user: port={PortWaitingToFlash}");
        FlashingOk = true;
    }
    
    // This functions tries to find the "GALTEDOR impact sensor". If the port is matching the name, it tests if it 
    // can read lines from the port, and the first line is the right one. If thats also ok, we assume that this 
    // is the right Unity to arduino port. Returns the SerialPort that is opened, or null
    SerialPort findArduinoSerialPort() {
        // Each pass either handles a pending flash or scans sensor ports. A port that answers with
        // the expected hello, the expected version and then the ready line is returned open. A
        // wrong version marks it for flashing with a sensitivity reset, while a wrong hello, a
        // timeout or any error marks it without one; with several such ports, the last one scanned
        // is kept. After a flash the next pass rescans, and with no candidate the search waits 3 s
        // and scans again.
        while (!shutdownThreads && !HasWinner()) {
            // A failed arduino-cli step ends the search and signals every thread to stop.
            if (HasError) {
                shutdownThreads = true;
                break;
            }
            if (PortWaitingToFlash != null) {
                if (FlashingOk) {
                    // Read before flashing because the request is cleared below whatever the
                    // result; a failed flash leaves sensitivity unchanged.
                    bool resetAfterFlash = resetSensitivityAfterFirmwareFlash;
                    if (flashSensor(PortWaitingToFlash) && resetAfterFlash) {
                        SetSensorSensitivity(DefaultSensitivityAfterFirmwareFlash, "firmware-flash");
                        pendingSensitivityResetAfterFirmwareFlash = true;
                    }
                    PortWaitingToFlash = null;
                    FlashingOk = false 	;
                    resetSensitivityAfterFirmwareFlash = false;
                } else {
                    System.Threading.Thread.Sleep(500);
                    // wait for the user to press a GUI button to start the flashing
                }
            } else {
                Debug.Log("Searching for GALTEDOR impact sensor");
                foreach (var port in getArduinoPortNames()) {
                    if (shutdownThreads || HasWinner()) {
                        return null;
                    }
                    SerialPort portObj = null;
                    try {
                        Debug.Log("Trying to open port " + port);
                        // Opens with DTR and RTS on, unlike the trigger probe, and allows 5 s for
                        // each line.
                        portObj = new SerialPort(port, 115200);
                        portObj.DtrEnable = true;
                        portObj.RtsEnable = true;
                        portObj.ReadTimeout = 5000;
                        portObj.Open();

                        GaltedorLog.Essential("Impact sensor port opened " + port);
                        string hello = portObj.ReadLine();
                        GaltedorLog.Essential("Arduino line 1: #" + hello + "#");
                        if (hello == ArduinoHello) {
                            GaltedorLog.Essential("Found GALTEDOR impact sensor on " + port);
                            string version = portObj.ReadLine();
                            GaltedorLog.Essential("Arduino version line: #" + version + "#");
                            if (!string.Equals(version.Trim(), ArduinoExpectedVersion, StringComparison.OrdinalIgnoreCase)) {
                                GaltedorLog.Essential(
                                    $"Arduino firmware version mismatch on {port}. Expected #{ArduinoExpectedVersion}#, got #{version}#. Flash required.");
                                try {
                                    portObj.Close();
                                } catch { }
                                try {
                                    portObj.Dispose();
                                } catch { }
                                // The continue skips the marking at the end of the loop, so this
                                // port keeps its reset flag set to true.
                                resetSensitivityAfterFirmwareFlash = true;
                                PortWaitingToFlash = port;
                                continue;
                            }

                            // Discards lines until the exact ready text arrives; each read can
                            // time out after 5 s, which lands in the catch below and marks the
                            // port for flashing.
                            do {
                                hello = portObj.ReadLine();
                                GaltedorLog.Essential("Arduino waiting ready line: #" + hello + "#");
                            } while (hello != ArduinoReady);
                            GaltedorLog.Essential("GALTEDOR impact sensor on " + port + " is ready; firmware=" + version.Trim());
                            portObj.ReadTimeout = 1000; // reduce relapce time in the main serial read/keepalive loop
                            return portObj;
                        } else {
                            GaltedorLog.Essential("Arduino hello mismatch. Expected #GALTEDOR impact sensor# but got #" + hello + "#");
                            portObj.Close();
                            portObj.Dispose();
                        }
                    } catch (TimeoutException e) {
                        GaltedorLog.Essential("Timeout while opening/checking " + port);
                        Debug.LogException(e);
                        if (portObj != null) {
                            try {
                                portObj.Close();
                            } catch { }
                            try {
                                portObj.Dispose();
                            } catch { }
                        }
                    } catch (Exception e) {
                        GaltedorLog.Essential("Error while opening/checking " + port);
                        Debug.LogException(e);
                        if (portObj != null) {
                            try {
                                portObj.Close();
                            } catch { }
                            try {
                                portObj.Dispose();
                            } catch { }
                        }
                    }
                    // at this point, the port was not found (its wrong or flashing the wrong FW)
                    GaltedorLog.Essential("Found Arduino on " + port + ", but it is not flashed yet");
                    // Reached after a wrong hello or any exception; this overwrites an earlier
                    // port's request, including one flagged for a reset.
                    resetSensitivityAfterFirmwareFlash = false;
                    PortWaitingToFlash = port;
                }

                // none of the COM port was working as arduino... no arduino found
                if (string.IsNullOrEmpty(PortWaitingToFlash)) {
                    Debug.Log("No GALTEDOR impact sensor found, trying again in a few seconds");
                    System.Threading.Thread.Sleep(3000); // here we sleep to allow time to plug in the sensor.
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Called when the WebView reports a settings change. After a valid value is stored, it is
    /// queued for the device only in modes that can run the sensor path. If the sensor loop is not
    /// running yet, the message stays queued and is cleared when a port opens, at which point the
    /// current value is queued again.
    /// </summary>
    private void OnSettingsChange(JToken args) {
        if (ApplySensorSensitivityFromSettings(args, "settingsChange")) {
            if (InputMode == ImpactInputMode.Arduino || InputMode == ImpactInputMode.Auto) {
                QueueSensorSensitivity("settingsChange");
            }
        }
    }
    
}
