/*
 * Runs the arrow-impact flow on a Unity UI. An impact-sensor callback shows a white full-screen
 * frame, asks the SmartCamera singleton to find arrows, flips the found points into Unity screen
 * coordinates and passes them to ArrowImpactCallback. Around that flow it handles setup: it sends
 * status to the WebView every half second and starts camera calibration, then receives its result.
 * It also runs the pause menu and fresh background captures after arrows are pulled. In developer
 * mode, an impact output diagnostic can keep the game paused after a hit, save raw and
 * ring-annotated camera frames, then apply the deferred result. Shared flags and stored coroutine
 * handles tie these coroutines together. Awake must run before any other member, because it finds
 * the child objects by name.
 */
using OpenCVForUnity.CoreModule;
using System.Collections;
using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using System.Diagnostics;
using TMPro;

/// <summary>
/// Expects child objects named WhiteBackground, PauseMenu, ArrowMarkers, CameraCalibration and
/// NoArrowsDetectedMessage under its transform; Awake looks each one up by name.
/// </summary>
public class ArrowDetectionController : MonoBehaviour
{
	/// <summary>
	/// Gate for real detection: OnImpact starts detection only while this is true, and Update uses
	/// it to gate mouse-click impacts. Recovery pauses, background captures and game resets clear
	/// it; only a successful background capture in onBackgroundImageAfterPullArrows sets it again.
	/// </summary>
	public bool EnableImpactDetection = false;
	/// <summary>
	/// Replaces the sensor with left mouse clicks. OnImpact ignores sensor callbacks, setup status
	/// reports the receiver and calibration as ready, the status loop sends only once, and
	/// CreateBackgroundImage reports success without capturing.
	/// </summary>
	public bool EnableMouseClickImpacts = false;
	/// <summary>
	/// Passed to SmartCamera.DetectArrows unchanged on every detection.
	/// </summary>
	public bool SafeMode;
	/// <summary>
	/// Writes through to SmartCamera.WriteDebugImages so both stay in step. When set,
	/// arrowDetectionCoroutine also dumps the per-step timing log after each hit.
	/// </summary>
	public bool EnableCameraDebugging
	{
		get
		{
			return this.enableCameraDebugging;
		}
		set
		{
			this.enableCameraDebugging = value;
			Singleton<SmartCamera>.Instance.WriteDebugImages = value;
		}
	}
	/// <summary>
	/// Reads false until Awake has assigned pauseMenuScreen.
	/// </summary>
	public bool IsPauseMenuOpen
	{
		get
		{
			return this.pauseMenuScreen != null && this.pauseMenuScreen.activeSelf;
		}
	}
	/// <summary>
	/// Hides every overlay child so the game starts with only markers visible. Developer mode comes
	/// from the maintenance flag. The impact output diagnostic additionally needs the exact
	/// command-line argument, or the D+ key later.
	/// </summary>
	public void Awake()
	{
		this.whiteBackground = base.transform.Find("WhiteBackground").GetComponent<Image>();
		this.pauseMenuScreen = base.transform.Find("PauseMenu").gameObject;
		this.arrowMarkerContainer = base.transform.Find("ArrowMarkers").gameObject;
		this.cameraCalibration = base.transform.Find("CameraCalibration").gameObject;
		this.noArrowsDetectedMessage = base.transform.Find("NoArrowsDetectedMessage").gameObject;
		this.whiteBackground.gameObject.SetActive(false);
		this.pauseMenuScreen.SetActive(false);
		this.cameraCalibration.SetActive(false);
		this.noArrowsDetectedMessage.SetActive(false);
		this.smartCamera = Singleton<SmartCamera>.Instance;
		this.smartCamera.InitializeDebugImageDirectoryForApplicationRun();
        // Command-line arguments are only consulted when developer mode is on.
        string[] commandLineArgs = Environment.GetCommandLineArgs();
        this.developerModeEnabled = GaltedorLog.MaintenanceModeEnabled;
        if (this.developerModeEnabled)
		{
			UnityEngine.Debug.Log("Enabling developer mode");
			this.enableCameraDebugging = true;
            // Array.IndexOf needs an exact, case-sensitive match of the whole argument.
            this.impactOutputDiagnosticEnabled = Array.IndexOf<string>(commandLineArgs, ImpactOutputDiagnosticArgument) > -1;
            UnityEngine.Debug.Log("Impact output diagnostic is " + (this.impactOutputDiagnosticEnabled ? "enabled" : "disabled"));
        }
		// Camera debugging ends up on if developer mode asked for it or the camera was already
		// writing debug images. The result is written back because the backing field, not the
		// property setter, was changed above.
		this.enableCameraDebugging |= this.smartCamera.WriteDebugImages;
		this.smartCamera.WriteDebugImages = this.enableCameraDebugging;
	}
	/// <summary>
	/// Restarts setup from scratch. It stops an earlier status loop, resets the calibration UI and
	/// the camera, and clears the previous calibration result, error and pending exposure request.
	/// Then it starts a fresh status loop. impactCallbackRequested lets OnEnable subscribe again
	/// after the object is re-enabled.
	/// </summary>
	public void StartSetup()
	{
		if (this.setupStatusSender != null)
		{
			base.StopCoroutine(this.setupStatusSender);
			this.setupStatusSender = null;
		}
		this.cameraCalibration.GetComponent<CameraCalibration>().PrepareForSetupRestart();
		this.cameraCalibration.SetActive(false);
		Singleton<SmartCamera>.Instance.ResetCamera();
		this.cameraCalibrationDone = false;
		this.cameraCalibrationError = "";
		this.pendingAutomaticExposureNeighborMask = 0;
		this.setupStatusSender = this.sendSetupStatusLoop();
		this.impactCallbackRequested = true;
		// Removing before adding keeps exactly one subscription when StartSetup is called
		// repeatedly; removing a handler that is not subscribed does nothing in C#.
		Singleton<ImpactSensor>.Instance.MyImpactCallback -= this.OnImpact;
		Singleton<ImpactSensor>.Instance.MyImpactCallback += this.OnImpact;
		// The enumerator itself is kept so that StopCoroutine with the same enumerator can end
		// this loop later.
		base.StartCoroutine(this.setupStatusSender);
	}

	/// <summary>
	/// Subscribes only once StartSetup has requested impacts, using the same remove-then-add
	/// pattern to avoid double subscription.
	/// </summary>
	private void OnEnable()
	{
		if (this.impactCallbackRequested && Singleton<ImpactSensor>.Instance != null)
		{
			Singleton<ImpactSensor>.Instance.MyImpactCallback -= this.OnImpact;
			Singleton<ImpactSensor>.Instance.MyImpactCallback += this.OnImpact;
		}
	}

	/// <summary>
	/// Tears down all impact work when the object is disabled. It stops coroutines, unpauses, hides
	/// overlays, drops any deferred result, restores the perspective mode and unsubscribes from the
	/// sensor. Several calls repeat what ResetImpactProcessingForGameChange just did; each clear
	/// finds nothing left the second time.
	/// </summary>
	private void OnDisable()
	{
        this.ResetImpactProcessingForGameChange();
        this.ClearImpactOutputDiagnosticMarkers();
        this.ClearImpactOutputDiagnosticPhaseRing();
        this.RestoreImpactOutputDiagnosticPerspectiveMode();
        this.ResetImpactOutputDiagnosticState();
        this.pendingImpactOutputPoints = null;
        this.ClearCalibrationOutputControlMarkers();
        if (this.smartCamera != null)
        {
            this.smartCamera.ClearImpactOutputDiagnostic();
        }
        if (Singleton<ImpactSensor>.Instance != null)
        {
            Singleton<ImpactSensor>.Instance.MyImpactCallback -= this.OnImpact;
            Singleton<ImpactSensor>.Instance.EndImpactLockAndClear();
        }
    }

	/// <summary>
	/// Same teardown as OnDisable but without stopping coroutines. Singletons are null-checked
	/// before each use.
	/// </summary>
	private void OnDestroy()
	{
        this.ClearImpactOutputDiagnosticMarkers();
        this.ClearImpactOutputDiagnosticPhaseRing();
        this.RestoreImpactOutputDiagnosticPerspectiveMode();
        this.ResetImpactOutputDiagnosticState();
        this.pendingImpactOutputPoints = null;
        this.ClearCalibrationOutputControlMarkers();
        if (this.smartCamera != null)
        {
            this.smartCamera.ClearImpactOutputDiagnostic();
        }
        if (Singleton<ImpactSensor>.Instance != null)
        {
            Singleton<ImpactSensor>.Instance.MyImpactCallback -= this.OnImpact;
            Singleton<ImpactSensor>.Instance.EndImpactLockAndClear();
        }
    }
	/// <summary>
	/// Builds one status message for the browser page. The cameras list pairs each WebCamTexture
	/// device index with its name; two cameras give [{value:0,text:name0},{value:1,text:name1}],
	/// and that value is the deviceId StartCameraCalibration expects. forceShow is passed through
	/// to SendMessageToBrowser unchanged.
	/// </summary>
	private void sendSetupStatus(bool forceShow)
	{
		WebView webView = FindObjectOfType<WebView>();
		WebCamDevice[] devices = WebCamTexture.devices;
		List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
		for (int i = 0; i < devices.Length; i++)
		{
			list.Add(new Dictionary<string, object>
			{
				{
					"value",
					i
				},
				{
					"text",
					devices[i].name
				}
			});
		}
		// In mouse-click mode the receiver error is suppressed and the receiver, impact and
		// calibration entries read true, so setup can finish without the sensor or a calibrated
		// camera.
		Dictionary<string, object> dictionary = new Dictionary<string, object>
		{
			{
				"softwareVersion",
				GaltedorVersion.VERSION
			},
			{
				"impactReceiverError",
				Singleton<ImpactSensor>.Instance.HasError && !this.EnableMouseClickImpacts
			},
			{
				"impactReceiverPortWaitingToFlash",
				Singleton<ImpactSensor>.Instance.PortWaitingToFlash
			},
			{
				"impactReceiverArduinoCliOutput",
				Singleton<ImpactSensor>.Instance.ArduinoCliOutput
			},
			{
				"receiverConnected",
				Singleton<ImpactSensor>.Instance.SerialPortFound || this.EnableMouseClickImpacts
			},
			{
				"impactReceived",
				Singleton<ImpactSensor>.Instance.ImpactReceived || this.EnableMouseClickImpacts
			},
			{
				"cameraCalibrated",
				(Singleton<SmartCamera>.Instance.IsCalibrated && this.cameraCalibrationDone) || this.EnableMouseClickImpacts
			},
			{
				"cameras",
				list
			},
			{
				"cameraError",
				this.cameraCalibrationError
			},
            {
                "msmfHwTransforms",
                Environment.GetEnvironmentVariable("OPENCV_VIDEOIO_MSMF_ENABLE_HW_TRANSFORMS")
            }
		};
		// Slider values from the calibration component are always included, whether or not
		// calibration has finished.
		dictionary["camParameters"] = this.cameraCalibration.GetComponent<CameraCalibration>().GetCalibrationSliderValues();
        // Intrinsics are reported only when the camera is calibrated and this setup run's
        // calibration also succeeded.
        if (Singleton<SmartCamera>.Instance.IsCalibrated && this.cameraCalibrationDone)
        {
            OpenCVForUnity.CoreModule.Mat camMatrix, distCoeff;
            Singleton<SmartCamera>.Instance.GetCameraMatrix(out camMatrix, out distCoeff);
            if (camMatrix != null && !camMatrix.empty() && distCoeff != null && !distCoeff.empty())
            {
                // The 3×3 camera matrix is flattened row by row: (0,0),(0,1),(0,2),(1,0) … (2,2).
                // Mat.get returns one array per element, and [0] takes its first channel.
                dictionary["camMatrixRaw"] = new List<double> { camMatrix.get(0, 0)[0], camMatrix.get(0, 1)[0], camMatrix.get(0, 2)[0], camMatrix.get(1, 0)[0], camMatrix.get(1, 1)[0], camMatrix.get(1, 2)[0], camMatrix.get(2, 0)[0], camMatrix.get(2, 1)[0], camMatrix.get(2, 2)[0] };
                // The distortion coefficients are wrapped as MatOfDouble so they can be sent as a
                // plain list.
                dictionary["camDistCoeffsRaw"] = new OpenCVForUnity.CoreModule.MatOfDouble(distCoeff).toList();
            }
            else
            {
                UnityEngine.Debug.Log("No intrinsic camera matrix available to include in setup status");
            }
        }
        // The WebView is looked up again on every call, so a status is sent to whichever instance
        // exists at that moment.
        webView.SendMessageToBrowser("setupStatus", dictionary, forceShow);
	}

	/// <summary>
	/// Sends status every 0.5 s of real time, so a zero timeScale during pause does not stall it.
	/// The loop ends when StartSetup or a successful calibration stops it, or after the first send
	/// in mouse-click mode.
	/// </summary>
	private IEnumerator sendSetupStatusLoop()
	{
		for (;;)
		{
			this.sendSetupStatus(false);
			if (this.EnableMouseClickImpacts)
			{
				break;
			}
			yield return new WaitForSecondsRealtime(0.5f);
		}
		yield break;
	}

    /// <summary>
    /// deviceId indexes WebCamTexture.devices, and an out-of-range id only changes the logged name
    /// to "unknown". Three or more stored parameters select Quick Setup, which ignores J+/J-
    /// exposure requests. For example, stored {a,b,c} runs Quick Setup with mask 0, while null runs
    /// automatic calibration with whatever mask the keys accumulated.
    /// </summary>
    public void StartCameraCalibration(int deviceId, bool flipImage, List<int> storedParameters = null, Mat storedCamMatrix = null, Mat storedDistCoeff = null)
    {
        WebCamDevice[] devices = WebCamTexture.devices;
        string deviceName = deviceId >= 0 && deviceId < devices.Length ? devices[deviceId].name : "unknown";
        this.cameraCalibrationError = "";
        bool quickSetupCalibration = storedParameters != null && storedParameters.Count >= 3;
        this.cameraCalibrationStopwatch = Stopwatch.StartNew();
        GaltedorLog.Essential(string.Format(
            "Camera calibration started: mode={0} device={1} name=\"{2}\" ceilingMounted={3}",
            quickSetupCalibration ? "Quick Setup" : "automatic",
            deviceId,
            deviceName,
            flipImage));
        int initialExposureNeighborMask = quickSetupCalibration ? 0 : this.pendingAutomaticExposureNeighborMask;
        // The pending exposure request is used by one calibration only, even a Quick Setup that
        // discards it.
        this.pendingAutomaticExposureNeighborMask = 0;
        this.cameraCalibration.GetComponent<CameraCalibration>().StartCalibration(deviceId, flipImage, new CameraCalibration.CameraCalibrationDone(this.onCameraCalibrationDone), storedParameters, storedCamMatrix, storedDistCoeff, initialExposureNeighborMask);
    }

	/// <summary>
	/// Callback from CameraCalibration. It logs the duration, or 0.00 s if no stopwatch was
	/// running, and keeps the error for status messages. On success it stops the periodic loop. The
	/// forced status is sent either way so the page sees the outcome at once; after a failure the
	/// loop keeps sending.
	/// </summary>
	private void onCameraCalibrationDone(bool success, string error)
	{
		Cursor.visible = true;
        this.cameraCalibrationError = error;
        this.cameraCalibrationStopwatch?.Stop();
        double cameraCalibrationSeconds = this.cameraCalibrationStopwatch != null ? this.cameraCalibrationStopwatch.Elapsed.TotalSeconds : 0.0;
        GaltedorLog.Essential(string.Format(
            "Camera calibration completed: success={0} duration={1:0.00}s error=\"{2}\"",
            success,
            cameraCalibrationSeconds,
            error));
        this.cameraCalibrationStopwatch = null;
        this.cameraCalibrationDone = success;
		if (success && this.setupStatusSender != null)
		{
			base.StopCoroutine(this.setupStatusSender);
			this.setupStatusSender = null;
		}
        this.sendSetupStatus(true);
        this.cameraCalibration.SetActive(false);
	}

	/// <summary>
	/// Sensor callback, checked in order. Mouse-click mode and a detection already in progress
	/// ignore the impact. With the pause menu open, the impact only changes the menu text to tell
	/// the user to pull arrows. Otherwise detection starts if it is enabled.
	/// </summary>
	private void OnImpact()
	{
		if (this.EnableMouseClickImpacts)
		{
			return;
		}
		if (this.arrowDetectionInProgress)
		{
			UnityEngine.Debug.Log("Ignoring impact while arrow detection is already in progress");
			return;
		}
		// The timing log restarts at each impact, because the debug dump in
		// arrowDetectionCoroutine measures every entry from the first one.
		DetectionPerformanceLog.LogEntries.Clear();
		DetectionPerformanceLog.Add("ArrowDetectionController::OnImpact");
		if (this.pauseMenuScreen.activeSelf)
		{
			this.pauseMenuScreen.transform.Find("TextPull").GetComponent<TextMeshProUGUI>().SetText("Please pull out all arrows now");
			return;
		}
		if (this.EnableImpactDetection)
		{
			this.StartArrowDetection();
		}
	}
	/// <summary>
	/// Guarded by arrowDetectionInProgress so a second start cannot overlap a running detection. It
	/// locks impact input, pauses the game and starts the detection coroutine. If any of that
	/// throws, it undoes the flag and the lock and shows the recovery pause.
	/// </summary>
	public void StartArrowDetection()
	{
		if (this.arrowDetectionInProgress)
		{
			UnityEngine.Debug.Log("Ignoring duplicate arrow detection start while detection is already in progress");
			return;
		}
		this.arrowDetectionInProgress = true;
		UnityEngine.Debug.Log("Arrow detection started");
		// A delayed unlock from the previous hit would otherwise release the lock this detection
		// is about to take.
		if (this.impactUnlockCoroutine != null)
		{
			base.StopCoroutine(this.impactUnlockCoroutine);
			this.impactUnlockCoroutine = null;
		}
        try
        {
            Singleton<ImpactSensor>.Instance.BeginImpactLock();
            Singleton<PauseManager>.Instance.IsPaused = true;
            this.activeImpactCoroutine = base.StartCoroutine(this.arrowDetectionCoroutine());
        }
        catch (System.Exception ex)
        {
            UnityEngine.Debug.LogException(ex);
            this.arrowDetectionInProgress = false;
            Singleton<ImpactSensor>.Instance.EndImpactLockAndClear();
            this.ShowImpactRecoveryPause("Hit capture could not start. Clear the field, then continue.");
        }
	}

	/// <summary>
	/// One detection pass. releaseImpactLockInFinally stays true until the lock is handed to the
	/// delayed-release path or the diagnostic chain. keepRecoveryPause stops the finally block from
	/// unpausing over a recovery pause menu.
	/// </summary>
	private IEnumerator arrowDetectionCoroutine()
	{
        bool releaseImpactLockInFinally = true;
        bool keepRecoveryPause = false;
        try
        {
            DetectionPerformanceLog.Add("arrowDetectionCoroutine");
            // An optional user-defined wait, in real time, before the white frame is shown.
            if (Singleton<GlobalSettings>.Instance.PauseAfterHit > 0f)
            {
                yield return new WaitForSecondsRealtime(Singleton<GlobalSettings>.Instance.PauseAfterHit);
                DetectionPerformanceLog.Add("after user-defined wait timeout");
            }
            this.whiteBackground.gameObject.SetActive(true);
            // Waiting one frame lets the white background be rendered before the camera captures.
            yield return null;
            DetectionPerformanceLog.Add("after setting white frame");
            Stopwatch stopwatch = Stopwatch.StartNew();
            List<Vector2> impactPoints;
            // Detection runs on the main thread inside this frame; the stopwatch times only this
            // call.
            bool detectionSuccess = Singleton<SmartCamera>.Instance.DetectArrows(out impactPoints, this.SafeMode);
            stopwatch.Stop();
            Vector2 cameraImpactPoint = Vector2.zero;
            // A camera-space point is requested only after a successful detection, so
            // cameraImpactPoint stays zero otherwise.
            bool hasCameraImpactPoint = detectionSuccess && Singleton<SmartCamera>.Instance.TryGetLatestAcceptedImpactCameraPoint(out cameraImpactPoint);
            // The diagnostic needs developer mode, the diagnostic flag, a camera point and a first
            // hit with both coordinates positive. A first hit at (0, 50) therefore skips it.
            bool outputDiagnosticRequested = this.developerModeEnabled && this.impactOutputDiagnosticEnabled && hasCameraImpactPoint && impactPoints.Count > 0 && impactPoints[0].x > 0f && impactPoints[0].y > 0f;
            GaltedorLog.Essential(string.Format(
                "Arrow detection completed: success={0} hits={1} processing={2:0.0}ms",
                detectionSuccess,
                impactPoints.Count,
                stopwatch.Elapsed.TotalMilliseconds));
            // The camera asked for a new background, so the hit is not applied. yield break still
            // runs the finally block: it hides the overlays, skips unpausing because
            // keepRecoveryPause is set, and releases the impact lock.
            if (Singleton<SmartCamera>.Instance.LastImpactRequiresBackgroundRefresh)
            {
                keepRecoveryPause = true;
                this.ShowImpactRecoveryPause("Hit capture stopped: large change or processing limit. Clear the field, then continue.");
                yield break;
            }
            this.whiteBackground.gameObject.SetActive(false);
            // On failure the no-arrows message flashes for 0.1 s of real time before play resumes.
            if (!detectionSuccess)
            {
                UnityEngine.Debug.Log("showing no arrows");
                DetectionPerformanceLog.Add("showing no arrows detected message");
                this.noArrowsDetectedMessage.SetActive(true);
                yield return new WaitForSecondsRealtime(0.1f);
                this.noArrowsDetectedMessage.SetActive(false);
            }
            yield return null;
            DetectionPerformanceLog.Add("after returning to screen");
            // Waiting for end of frame lets the game scene render after the white frame is hidden.
            // The scene then needs 3 consecutive confirmations, checked every 0.1 s for up to 3 s,
            // and any failed check resets the count. For example, results true, true, false, true,
            // true, true confirm on the sixth check, with wait logged as 0.50 s.
            if (outputDiagnosticRequested)
            {
                yield return new WaitForEndOfFrame();
                List<Vector2> knownCameraPoints = this.GetKnownImpactOutputCameraPoints(cameraImpactPoint);
                outputDiagnosticRequested = Singleton<SmartCamera>.Instance.PrepareImpactOutputDiagnostic(cameraImpactPoint, knownCameraPoints, impactPoints[0]);
                bool sceneConfirmed = false;
                float sceneWaitSeconds = 0f;
                int confirmedSceneFrames = 0;
                while (outputDiagnosticRequested && sceneWaitSeconds < ImpactOutputDiagnosticSceneTimeoutSeconds)
                {
                    double currentWhiteDifference;
                    double originalWhiteDifference;
                    if (Singleton<SmartCamera>.Instance.TryConfirmImpactOutputDiagnosticScene(out currentWhiteDifference, out originalWhiteDifference))
                    {
                        confirmedSceneFrames++;
                        if (confirmedSceneFrames >= ImpactOutputDiagnosticRequiredSceneFrames)
                        {
                            sceneConfirmed = true;
                            UnityEngine.Debug.Log(string.Format("Impact output diagnostic confirmed the post-white game scene: frames={0}/{1} wait={2:0.00}s whiteDifference={3:0.0}%/{4:0.0}", confirmedSceneFrames, ImpactOutputDiagnosticRequiredSceneFrames, sceneWaitSeconds, currentWhiteDifference, originalWhiteDifference));
                            break;
                        }
                    }
                    else
                    {
                        confirmedSceneFrames = 0;
                    }
                    yield return new WaitForSecondsRealtime(ImpactOutputDiagnosticSceneCheckIntervalSeconds);
                    sceneWaitSeconds += ImpactOutputDiagnosticSceneCheckIntervalSeconds;
                }
                // Without a confirmed scene the diagnostic is dropped; a raw timeout frame is
                // saved and the hit continues normally.
                outputDiagnosticRequested = outputDiagnosticRequested && sceneConfirmed;
                if (!outputDiagnosticRequested)
                {
                    Singleton<SmartCamera>.Instance.SaveImpactOutputDiagnosticWhiteTimeoutFrame();
                    Singleton<SmartCamera>.Instance.ClearImpactOutputDiagnostic();
                    UnityEngine.Debug.LogWarning("Impact output diagnostic did not receive a post-white game scene; saved a separate raw timeout frame and continuing without diagnostic hold");
                }
            }
            // Normally the pause ends before the result is applied. In the diagnostic branch, old
            // diagnostic state is reset first and the hold flag is set; Update then keeps the game
            // paused while the hold flag is set.
            if (!outputDiagnosticRequested)
            {
                Singleton<PauseManager>.Instance.IsPaused = false;
                DetectionPerformanceLog.Add("pause released before impact result");
            }
            else
            {
                this.ResetImpactOutputDiagnosticState();
                this.impactOutputDiagnosticHoldActive = true;
                DetectionPerformanceLog.Add("pause retained for impact output diagnostic");
            }

            // Apply result to game
            bool pendingOutputDiagnosticHit = false;
            // A failed detection still applies one hit at the sentinel (0,0), so the game resumes;
            // applyArrowHit flips it to (0, Screen.height) and places a marker there.
            if (detectionSuccess)
            {
                pendingOutputDiagnosticHit = this.applyArrowHit(impactPoints, hasCameraImpactPoint ? new Vector2?(cameraImpactPoint) : null, outputDiagnosticRequested);
            }
            else
            {
                UnityEngine.Debug.Log("Applying no-arrow resume impact at sentinel point");
                this.applyArrowHit(new List<Vector2> { new Vector2(0f, 0f) });
            }

            DetectionPerformanceLog.Add(pendingOutputDiagnosticHit ? "impact output diagnostic scheduled; impact result deferred" : "impact result applied after pause/diagnostic decision");
            // applyArrowHit deferred the result, so the diagnostic chain now owns the impact lock
            // and the pause. The 25 s watchdog forces completion if that chain stalls.
            if (pendingOutputDiagnosticHit)
            {
                releaseImpactLockInFinally = false;
                this.impactOutputDiagnosticWatchdog = base.StartCoroutine(this.ImpactOutputDiagnosticWatchdog());
            }
            else
            {
                // applyArrowHit can fall back to the normal path after the hold began; the hold is
                // then cancelled, which also unpauses and creates any queued marker.
                if (this.impactOutputDiagnosticHoldActive)
                {
                    this.CancelImpactOutputDiagnosticHoldForNormalFlow();
                }
                this.ReleaseImpactInputAfterAppliedResult();
                releaseImpactLockInFinally = false;
            }
            DetectionPerformanceLog.Add("Post applying arrow hit");

            // Logging
            if (this.enableCameraDebugging)
            {
                long first = DetectionPerformanceLog.LogEntries[0].timestamp;
                long frequency = Stopwatch.Frequency;
                double ticksPerMs = ((double)frequency) / 1000.0;
                double last = 0;
                UnityEngine.Debug.Log(string.Format("Stopwatch frequency: {0}", frequency));
                foreach (DetectionPerformanceLog.LogEntry entry in DetectionPerformanceLog.LogEntries)
                {
                    double ms = (entry.timestamp - first) / ticksPerMs;
                    UnityEngine.Debug.Log(string.Format("{0} - {1} ({2})", Math.Round(ms - last, 2), entry.text, ms));
                    last = ms;
                }
            }
            DetectionPerformanceLog.LogEntries.Clear();
        }
        finally
        {
            // The inner try/finally resets the in-progress flag and the coroutine handle, and
            // releases the lock when still owned, even if the overlay cleanup throws.
            try
            {
                this.whiteBackground.gameObject.SetActive(false);
                this.noArrowsDetectedMessage.SetActive(false);
                // While the diagnostic hold is active, its camera state and the pause are left for
                // the diagnostic chain to finish.
                if (!this.impactOutputDiagnosticHoldActive)
                {
                    Singleton<SmartCamera>.Instance.ClearImpactOutputDiagnostic();
                    if (!keepRecoveryPause)
                    {
                        this.SetPauseSafely(false);
                    }
                }
            }
            finally
            {
                this.arrowDetectionInProgress = false;
                this.activeImpactCoroutine = null;
                if (releaseImpactLockInFinally)
                {
                    Singleton<ImpactSensor>.Instance.EndImpactLockAndClear();
                }
            }
        }
	}

    /// <summary>
    /// Logs rather than rethrows PauseManager exceptions, so cleanup paths and finally blocks
    /// continue.
    /// </summary>
    private void SetPauseSafely(bool paused)
    {
        try
        {
            Singleton<PauseManager>.Instance.IsPaused = paused;
        }
        catch (System.Exception ex)
        {
            UnityEngine.Debug.LogException(ex);
        }
    }
    /// <summary>
    /// Stops detection and sets pullingArrows, so Continue recaptures the background before impacts
    /// are accepted again. It also shows the pause menu with the given message, shows the cursor
    /// and pauses.
    /// </summary>
    private void ShowImpactRecoveryPause(string message)
    {
        this.EnableImpactDetection = false;
        this.pullingArrows = true;
        this.whiteBackground.gameObject.SetActive(false);
        this.pauseMenuScreen.SetActive(true);
        this.pauseMenuScreen.transform.Find("TextPull").GetComponent<TextMeshProUGUI>().SetText(message);
        Cursor.visible = true;
        this.SetPauseSafely(true);
    }
    /// <summary>
    /// The stored retry runs once, on the next Continue, in place of the normal resume path. The
    /// impact lock is released even if showing the menu throws.
    /// </summary>
    public void ShowBackgroundStartFailure(System.Action retry)
    {
        this.backgroundRetryAction = retry;
        try
        {
            this.ShowImpactRecoveryPause("Game could not start. Clear the field and continue to retry, or cancel.");
        }
        finally
        {
            Singleton<ImpactSensor>.Instance.EndImpactLockAndClear();
        }
    }
    /// <summary>
    /// Used on game change, cancel and disable. It stops every tracked coroutine, drops the
    /// deferred result and retry, clears diagnostic rings and state, hides the overlays and
    /// unpauses. The finally block clears the in-progress flag and releases the lock even if a step
    /// throws.
    /// </summary>
    public void ResetImpactProcessingForGameChange()
    {
        this.EnableImpactDetection = false;
        this.backgroundRetryAction = null;
        try
        {
            if (this.activeImpactCoroutine != null)
            {
                base.StopCoroutine(this.activeImpactCoroutine);
            }
            if (this.backgroundCaptureCoroutine != null)
            {
                base.StopCoroutine(this.backgroundCaptureCoroutine);
            }
            if (this.impactUnlockCoroutine != null)
            {
                base.StopCoroutine(this.impactUnlockCoroutine);
            }
            if (this.impactOutputDiagnosticWatchdog != null)
            {
                base.StopCoroutine(this.impactOutputDiagnosticWatchdog);
            }
            // A chained assignment that sets all three handles to null.
            this.activeImpactCoroutine = this.backgroundCaptureCoroutine = this.impactUnlockCoroutine = null;
            this.impactOutputDiagnosticWatchdog = null;
            this.pendingImpactOutputPoints = null;
            this.ClearImpactOutputDiagnosticMarkers();
            this.ClearImpactOutputDiagnosticPhaseRing();
            this.RestoreImpactOutputDiagnosticPerspectiveMode();
            this.ResetImpactOutputDiagnosticState();
            if (this.smartCamera != null)
            {
                this.smartCamera.ClearImpactOutputDiagnostic();
            }
            if (this.whiteBackground != null)
            {
                this.whiteBackground.gameObject.SetActive(false);
            }
            if (this.pauseMenuScreen != null)
            {
                this.pauseMenuScreen.SetActive(false);
            }
            this.SetPauseSafely(false);
        }
        finally
        {
            this.arrowDetectionInProgress = false;
            if (Singleton<ImpactSensor>.Instance != null)
            {
                Singleton<ImpactSensor>.Instance.EndImpactLockAndClear();
            }
        }
    }
    /// <summary>
    /// The lock duration comes from the Browser component; with no Browser in the scene it is 0,
    /// which means an immediate release.
    /// </summary>
    private float GetBrowserImpactInputLockDuration()
	{
		Browser browser = FindObjectOfType<Browser>();
		if (!(browser != null))
		{
			return 0f;
		}
		return browser.GetImpactInputLockDuration();
	}

	/// <summary>
	/// A positive browser duration keeps impacts locked for that many real seconds; otherwise the
	/// lock is released now. StartArrowDetection cancels a pending delayed release.
	/// </summary>
	private void ReleaseImpactInputAfterAppliedResult()
	{
		float browserImpactInputLockDuration = this.GetBrowserImpactInputLockDuration();
		if (browserImpactInputLockDuration > 0f)
		{
			this.impactUnlockCoroutine = base.StartCoroutine(this.ReleaseImpactInputAfterDelay(browserImpactInputLockDuration));
			return;
		}
		Singleton<ImpactSensor>.Instance.EndImpactLockAndClear();
	}

	/// <summary>
	/// Releases the lock after the delay and clears its own handle so later code does not try to
	/// stop a finished coroutine.
	/// </summary>
	private IEnumerator ReleaseImpactInputAfterDelay(float delaySeconds)
	{
		UnityEngine.Debug.Log(string.Format("Keeping impact input locked for browser marker/mouse sequence: {0:0.00}s", delaySeconds));
		yield return new WaitForSecondsRealtime(delaySeconds);
		Singleton<ImpactSensor>.Instance.EndImpactLockAndClear();
		this.impactUnlockCoroutine = null;
		yield break;
	}

	/// <summary>
	/// Flips each point's y from a top-down origin to Unity's bottom-up origin: y' = Screen.height
	/// − y. At height 1080, (400,100) becomes (400,980). Returns true only when the diagnostic raw
	/// capture was scheduled and the result is deferred; every other path applies the result now
	/// and returns false.
	/// </summary>
	private bool applyArrowHit(List<Vector2> impactPoints, Vector2? cameraImpactPoint = null, bool startOutputDiagnostic = false)
	{
		int screenHeight = Screen.height;
		List<Vector2> unityScreenPoints = new List<Vector2>();
		foreach (Vector2 point in impactPoints)
		{
			Vector2 unityScreenPoint = new Vector2(point.x, (float)screenHeight - point.y);
			unityScreenPoints.Add(unityScreenPoint);
			GaltedorLog.Essential("Impact detected at: " + unityScreenPoint.ToString());
		}
        // In diagnostic mode the converted points are kept as the pending result. When the raw
        // capture starts, no callback runs and no marker is created here; the marker is only
        // queued. Otherwise the pending result is applied at once.
        if (startOutputDiagnostic)
        {
            // Capture one game-scene frame before handing the hit to the browser/game.
            this.pendingImpactOutputPoints = new List<Vector2>(unityScreenPoints);
            if (cameraImpactPoint.HasValue && unityScreenPoints.Count > 0 && unityScreenPoints[0].x > 0f && unityScreenPoints[0].y > 0f)
            {
                this.StartImpactOutputDiagnosticRawCapture(unityScreenPoints[0], cameraImpactPoint.Value);
                return true;
            }
            UnityEngine.Debug.LogWarning("Impact output diagnostic could not schedule its raw scene capture; applying the normal result path");
            this.ApplyPendingImpactOutputResult();
        }
        else
        {
            this.ApplyArrowImpactCallback(unityScreenPoints);
        }
        // The loop breaks after one pass, so only the first hit gets a marker, and an empty list
        // gets none.
        foreach (Vector2 unityScreenPoint in unityScreenPoints)
		{
            this.CreateImpactOutputMarker(unityScreenPoint, cameraImpactPoint);
			break;
		}
		return false;
	}

    /// <summary>
    /// Runs only once per hold, and only in developer mode with the hold active. Later stages start
    /// from the raw-scene coroutine once its frame is saved.
    /// </summary>
    private void StartImpactOutputDiagnosticRawCapture(Vector2 impactPoint, Vector2 cameraImpactPoint)
    {
        if (!this.developerModeEnabled || !this.impactOutputDiagnosticHoldActive || this.impactOutputDiagnosticCaptureStarted)
        {
            return;
        }
        // The impact-triggering marker is only queued here. It is created once the
        // diagnostic frames have been saved.
        this.QueueImpactOutputDiagnosticMarker(impactPoint, cameraImpactPoint);
        this.impactOutputDiagnosticCaptureStarted = true;
        base.StartCoroutine(this.CaptureImpactOutputDiagnosticRawScene(impactPoint, cameraImpactPoint));
    }

    /// <summary>
    /// A marker with a stored camera point can be moved later by SetPerspectiveOutputMode and
    /// counted by GetKnownImpactOutputCameraPoints.
    /// </summary>
    private ArrowMarker CreateImpactOutputMarker(Vector2 unityScreenPoint, Vector2? cameraImpactPoint = null)
    {
        GameObject marker = this.CreateOutputMarker(unityScreenPoint);
        ArrowMarker markerScript = marker.GetComponent<ArrowMarker>();
        if (markerScript != null && cameraImpactPoint.HasValue)
        {
            // The stored camera point lets the marker be repositioned when the output mode changes.
            markerScript.SetCameraImpactPoint(cameraImpactPoint.Value);
        }
        return markerScript;
    }
    /// <summary>
    /// Stores one pending marker; a second call replaces the first.
    /// </summary>
    private void QueueImpactOutputDiagnosticMarker(Vector2 unityScreenPoint, Vector2 cameraImpactPoint)
    {
        this.impactOutputDiagnosticPendingMarkerPoint = unityScreenPoint;
        this.impactOutputDiagnosticPendingCameraPoint = cameraImpactPoint;
        this.impactOutputDiagnosticPendingMarker = true;
    }
    /// <summary>
    /// Creates the queued marker at most once, then clears the flag.
    /// </summary>
    private void CreateQueuedImpactOutputDiagnosticMarker()
    {
        if (!this.impactOutputDiagnosticPendingMarker)
        {
            return;
        }
        this.impactOutputDiagnosticPendingMarker = false;
        this.CreateImpactOutputMarker(this.impactOutputDiagnosticPendingMarkerPoint, this.impactOutputDiagnosticPendingCameraPoint);
    }
    /// <summary>
    /// Starts after the unmarked frame is saved. It records the original perspective mode so it can
    /// be restored later, and switches to the corrected mode when available. Then it captures image
    /// 17 with the yellow rings visible.
    /// </summary>
    private void StartImpactOutputDiagnosticMarker(Vector2 impactPoint, Vector2 cameraImpactPoint)
    {
        if (!this.impactOutputDiagnosticHoldActive)
        {
            return;
        }
        this.QueueImpactOutputDiagnosticMarker(impactPoint, cameraImpactPoint);
        this.impactOutputDiagnosticOriginalPerspectiveOutputMode = Singleton<SmartCamera>.Instance.UsesCorrectedPerspectiveOutput;
        this.impactOutputDiagnosticOriginalPerspectiveOutputModeKnown = true;
        if (Singleton<SmartCamera>.Instance.HasPerspectiveOutputCorrection)
        {
            this.SetPerspectiveOutputMode(true, "diagnostic J+");
        }
        base.StartCoroutine(this.CaptureImpactOutputDiagnosticActiveMarkerScene(cameraImpactPoint));
    }

    /// <summary>
    /// With no subscriber the points are dropped silently.
    /// </summary>
    private void ApplyArrowImpactCallback(List<Vector2> impactPoints)
    {
        this.ArrowImpactCallback?.Invoke(impactPoints);
    }

    /// <summary>
    /// Takes the stored points and clears the field before invoking, so a later call finds nothing
    /// to apply twice.
    /// </summary>
    private void ApplyPendingImpactOutputResult()
    {
        List<Vector2> impactPoints = this.pendingImpactOutputPoints;
        this.pendingImpactOutputPoints = null;
        if (impactPoints != null)
        {
            this.ApplyArrowImpactCallback(impactPoints);
        }
    }
    /// <summary>
    /// Collects camera points of active markers that have one, with near-duplicates removed, and
    /// adds the current hit last unless it duplicates an existing marker.
    /// </summary>
    private List<Vector2> GetKnownImpactOutputCameraPoints(Vector2 currentCameraPoint)
	{
		List<Vector2> points = new List<Vector2>();
		foreach (object obj in this.arrowMarkerContainer.transform)
		{
			Transform transform = (Transform)obj;
			if (transform.gameObject.activeInHierarchy)
			{
				ArrowMarker arrowMarker = transform.GetComponent<ArrowMarker>();
				Vector2 cameraPoint;
				if (arrowMarker != null && arrowMarker.TryGetCameraImpactPoint(out cameraPoint))
				{
					AddUniqueCameraPoint(points, cameraPoint);
				}
			}
		}
		AddUniqueCameraPoint(points, currentCameraPoint);
		return points;
	}

	/// <summary>
	/// Points within 0.5 px (squared distance ≤ 0.25) count as the same. (100,100) against
	/// (100.3,100.3) gives 0.18 and is dropped; (100.4,100.4) gives 0.32 and is kept.
	/// </summary>
	private static void AddUniqueCameraPoint(List<Vector2> points, Vector2 candidate)
	{
		for (int i = 0; i < points.Count; i++)
		{
			if ((points[i] - candidate).sqrMagnitude <= 0.25f)
			{
				return;
			}
		}
		points.Add(candidate);
	}

	/// <summary>
	/// The prefab is placed at z = 0 in screen coordinates. SetParent keeps the world position by
	/// default, so the marker stays where it was instantiated.
	/// </summary>
	private GameObject CreateOutputMarker(Vector2 unityScreenPoint)
	{
		GameObject gameObject = UnityEngine.Object.Instantiate<GameObject>(this.ArrowMarker, new Vector3(unityScreenPoint.x, unityScreenPoint.y, 0f), Quaternion.identity);
		gameObject.transform.SetParent(this.arrowMarkerContainer.transform);
		return gameObject;
	}

    /// <summary>
    /// Replaces all yellow rings with one per camera point that projects into the active output;
    /// points that fail to project are skipped. The radius is max(44, Screen.height/24), which
    /// gives 45 at 1080 and 44 at 720. Returns whether at least one ring exists.
    /// </summary>
    private bool ShowImpactOutputDiagnosticMarkers(List<Vector2> cameraPoints)
    {
        this.ClearImpactOutputDiagnosticMarkers();
        if (cameraPoints == null || cameraPoints.Count == 0)
        {
            return false;
        }
        this.BringMarkerContainerToFront();
        float ringRadius = Math.Max(44f, (float)Screen.height / 24f);
        Color ringColour = new Color(1f, 0.82f, 0.1f, 1f);
        for (int i = 0; i < cameraPoints.Count; i++)
        {
            Vector2 outputScreenPoint;
            if (!Singleton<SmartCamera>.Instance.TryTransformCameraPointToActiveOutput(cameraPoints[i], out outputScreenPoint))
            {
                continue;
            }
            Vector2 unityScreenPoint = new Vector2(outputScreenPoint.x, (float)Screen.height - outputScreenPoint.y);
            GameObject marker = this.CreateOutputMarker(unityScreenPoint);
            // Use the same ArrowMarker object through its normal output-container
            // placement path, but configure that object's colour as an instant ring.
            ArrowMarker markerScript = marker.GetComponent<ArrowMarker>();
            // An instance without an ArrowMarker component cannot be configured as a ring, so it
            // is hidden and destroyed.
            if (markerScript == null)
            {
                marker.SetActive(false);
                UnityEngine.Object.Destroy(marker);
                continue;
            }
            markerScript.ConfigureAsInstantControlRing(ringColour, ringRadius);
            this.impactOutputDiagnosticMarkers.Add(marker);
        }
        UnityEngine.Debug.Log(string.Format("Impact output diagnostic projected {0} static yellow rings through the normal output marker path", this.impactOutputDiagnosticMarkers.Count));
        return this.impactOutputDiagnosticMarkers.Count > 0;
    }

    /// <summary>
    /// Deactivating first hides each marker at once, since Destroy only removes it at the end of
    /// the frame. The container's draw order is then restored if nothing else still needs it on
    /// top.
    /// </summary>
    private void ClearImpactOutputDiagnosticMarkers()
    {
        foreach (GameObject marker in this.impactOutputDiagnosticMarkers)
        {
            if (marker != null)
            {
                marker.SetActive(false);
                UnityEngine.Object.Destroy(marker);
            }
        }
        this.impactOutputDiagnosticMarkers.Clear();
        this.RestoreMarkerContainerLayerIfUnused();
    }

    /// <summary>
    /// Only one synchronisation ring exists at a time; each call replaces the previous one. It
    /// returns false when the camera has no screen position for that ring or the prefab lacks
    /// ArrowMarker.
    /// </summary>
    private bool ShowImpactOutputDiagnosticPhaseRing(int phaseRing)
    {
        this.ClearImpactOutputDiagnosticPhaseRing();
        Vector2 ringCentreOutputCoordinates;
        float ringRadius;
        if (!Singleton<SmartCamera>.Instance.TryGetImpactOutputDiagnosticPhaseRingScreenPoint(phaseRing, out ringCentreOutputCoordinates, out ringRadius))
        {
            UnityEngine.Debug.LogWarning(string.Format("Impact output diagnostic could not create synchronisation ring {0} because the screen layout is unavailable", phaseRing));
            return false;
        }
        this.BringMarkerContainerToFront();
        Vector2 unityScreenPoint = new Vector2(ringCentreOutputCoordinates.x, (float)Screen.height - ringCentreOutputCoordinates.y);
        GameObject marker = this.CreateOutputMarker(unityScreenPoint);
        ArrowMarker markerScript = marker.GetComponent<ArrowMarker>();
        if (markerScript == null)
        {
            marker.SetActive(false);
            UnityEngine.Object.Destroy(marker);
            return false;
        }
        markerScript.ConfigureAsInstantControlRing(new Color(1f, 0.82f, 0.1f, 1f), ringRadius);
        this.impactOutputDiagnosticPhaseRing = marker;
        UnityEngine.Debug.Log(string.Format("Impact output diagnostic projected synchronisation ring {0} through the normal output marker path", phaseRing));
        return true;
    }

    private void ClearImpactOutputDiagnosticPhaseRing()
    {
        if (this.impactOutputDiagnosticPhaseRing != null)
        {
            this.impactOutputDiagnosticPhaseRing.SetActive(false);
            UnityEngine.Object.Destroy(this.impactOutputDiagnosticPhaseRing);
        }
        this.impactOutputDiagnosticPhaseRing = null;
        this.RestoreMarkerContainerLayerIfUnused();
    }

    /// <summary>
    /// Projects the calibration control points as instant deep-blue rings.
    /// They pass through the regular arrow marker container and marker script, with only
    /// the display colour changed for calibration diagnostics.
    /// </summary>
    public void ShowCalibrationOutputControlMarkers(List<Vector2> unityScreenPoints)
    {
        // Replaces any earlier calibration rings; a null or empty list only clears them.
        this.ClearCalibrationOutputControlMarkers();
        if (unityScreenPoints == null || unityScreenPoints.Count == 0)
        {
            return;
        }
        this.BringMarkerContainerToFront();
        // At height 1080 the ring radius is max(14, 15.43) = 15.43 and the border is max(8, 9) =
        // 9, so the display radius is (15.43 + 9) × 2 ≈ 48.9.
        float ringRadius = Math.Max(14f, (float)Screen.height / 70f);
        float borderThickness = Math.Max(8f, (float)Screen.height / 120f);
        float displayRadius = (ringRadius + borderThickness) * 2f;
        Color ringColour = new Color(0f, 0f, 200f / 255f, 1f);
        for (int i = 0; i < unityScreenPoints.Count; i++)
        {
            GameObject marker = this.CreateOutputMarker(unityScreenPoints[i]);
            // CreateOutputMarker already uses the existing game marker instantiation and placement path.
            ArrowMarker markerScript = marker.GetComponent<ArrowMarker>();
            if (markerScript == null)
            {
                marker.SetActive(false);
                UnityEngine.Object.Destroy(marker);
                continue;
            }
            markerScript.ConfigureAsInstantControlRing(ringColour, displayRadius);
            this.calibrationOutputControlMarkers.Add(marker);
        }
        UnityEngine.Debug.Log(string.Format("Calibration projected {0} instant deep-blue output control markers through the game marker placement path", this.calibrationOutputControlMarkers.Count));
    }

    /// <summary>
    /// Public so calibration can remove its rings. It also restores the container's draw order when
    /// no other rings remain.
    /// </summary>
    public void ClearCalibrationOutputControlMarkers()
    {
        foreach (GameObject marker in this.calibrationOutputControlMarkers)
        {
            if (marker != null)
            {
                marker.SetActive(false);
                UnityEngine.Object.Destroy(marker);
            }
        }
        this.calibrationOutputControlMarkers.Clear();
        this.RestoreMarkerContainerLayerIfUnused();
    }

    /// <summary>
    /// The original sibling index is recorded only on the first call (−1 marks "not recorded"), so
    /// repeated calls never overwrite it with the front position.
    /// </summary>
    private void BringMarkerContainerToFront()
    {
        // Diagnostic and calibration rings must be visible while their full-screen
        // background is active, without changing the game's permanent sibling order.
        if (this.markerContainerOriginalSiblingIndex < 0)
        {
            this.markerContainerOriginalSiblingIndex = this.arrowMarkerContainer.transform.GetSiblingIndex();
        }
        this.arrowMarkerContainer.transform.SetAsLastSibling();
    }

    /// <summary>
    /// Restores the draw order only once no calibration ring, diagnostic ring or phase ring remains
    /// and no hold is active; it then clears the index back to −1.
    /// </summary>
    private void RestoreMarkerContainerLayerIfUnused()
    {
        if (this.markerContainerOriginalSiblingIndex < 0
            || this.calibrationOutputControlMarkers.Count > 0
            || this.impactOutputDiagnosticMarkers.Count > 0
            || this.impactOutputDiagnosticPhaseRing != null
            || this.impactOutputDiagnosticHoldActive)
        {
            return;
        }
        this.arrowMarkerContainer.transform.SetSiblingIndex(this.markerContainerOriginalSiblingIndex);
        this.markerContainerOriginalSiblingIndex = -1;
    }

	/// <summary>
	/// Each frame it re-pauses the game if something unpaused it during a diagnostic hold. It also
	/// handles the J+/J- and D+/D- shortcuts, and in mouse-click mode turns a left click into a
	/// fake impact.
	/// </summary>
	public void Update()
    {
        if (this.impactOutputDiagnosticHoldActive && !Singleton<PauseManager>.Instance.IsPaused)
        {
            Singleton<PauseManager>.Instance.IsPaused = true;
        }
        if (Input.GetKey(KeyCode.J))
        {
            int requestedMask = 0;
            string direction = "";
            string summary = "";
            string inputString = Input.inputString ?? "";
            // "+" is recognised from the Equals key, keypad plus or typed text. J+ maps to the
            // darker mask (2) and J- to the brighter mask (1).
            if (Input.GetKeyDown(KeyCode.Equals) || Input.GetKeyDown(KeyCode.KeypadPlus) || inputString.Contains("+"))
            {
                requestedMask = ArrowDetectionController.DarkerExposureNeighborMask;
                direction = "J+";
                summary = "winner exposure - 1";
            }
            else if (Input.GetKeyDown(KeyCode.Minus) || Input.GetKeyDown(KeyCode.KeypadMinus) || inputString.Contains("-"))
            {
                requestedMask = ArrowDetectionController.BrighterExposureNeighborMask;
                direction = "J-";
                summary = "winner exposure + 1";
            }
            if (requestedMask != 0)
            {
                // After a finished calibration, with the calibration UI hidden and debug controls
                // on, J+/J- switch the perspective output mode instead. The switch is refused
                // while a hit or diagnostic hold is being processed.
                if (SmartCamera.PerspectiveOutputDebugControlsEnabled && this.cameraCalibrationDone && !this.cameraCalibration.activeSelf)
                {
                    if (this.arrowDetectionInProgress || this.impactOutputDiagnosticHoldActive)
                    {
                        UnityEngine.Debug.LogWarning("Perspective coordinate mode request " + direction + " ignored while an impact is being processed");
                    }
                    else
                    {
                        this.SetPerspectiveOutputMode(direction == "J+", direction);
                    }
                }
                else
                {
                    // During calibration the request goes straight to the calibration component.
                    // Otherwise it is OR-ed into the pending mask; J- then J+ gives 1 | 2 = 3,
                    // which the next automatic calibration uses.
                    if (this.cameraCalibration.activeSelf)
                    {
                        this.cameraCalibration.GetComponent<CameraCalibration>().AddAutomaticExposureNeighborRequest(requestedMask);
                    }
                    else
                    {
                        this.pendingAutomaticExposureNeighborMask |= requestedMask;
                    }
                    UnityEngine.Debug.Log(string.Format("Automatic calibration exposure neighbor requested by {0}: {1}; requestMask={2}", direction, summary, requestedMask));
                }
            }
        }

        // D+/D- turn the impact output diagnostic on or off at run time, in developer mode only.
        if (this.developerModeEnabled && Input.GetKey(KeyCode.D))
        {
            string inputString = Input.inputString ?? "";
            if (Input.GetKeyDown(KeyCode.Equals) || Input.GetKeyDown(KeyCode.KeypadPlus) || inputString.Contains("+"))
            {
                this.impactOutputDiagnosticEnabled = true;
                UnityEngine.Debug.Log("Impact output diagnostic enabled by D+");
            }
            else if (Input.GetKeyDown(KeyCode.Minus) || Input.GetKeyDown(KeyCode.KeypadMinus) || inputString.Contains("-"))
            {
                this.impactOutputDiagnosticEnabled = false;
                UnityEngine.Debug.Log("Impact output diagnostic disabled by D-");
            }
        }

        // Mouse impacts need both flags, so clicks are ignored while detection is disabled, for
        // example during pause.
        if (this.EnableImpactDetection && this.EnableMouseClickImpacts)
        {
            if (Input.GetMouseButtonDown(0))
            {
                base.StartCoroutine(this.fakeArrowImpact(Input.mousePosition.x, Input.mousePosition.y));
            }
        }
    }

    private const string ImpactOutputDiagnosticArgument = "--tx-impact-output-diagnostic";
    /// <summary>
    /// The exposure request masks are bit flags, so both can be pending together as 3.
    /// </summary>
    private const int BrighterExposureNeighborMask = 1;
    private const int DarkerExposureNeighborMask = 2;
    /// <summary>
    /// Scene confirmation polls every 0.1 s for at most 3 s and needs 3 consecutive confirmed
    /// frames; the raw-scene capture reuses the interval and timeout.
    /// </summary>
    private const float ImpactOutputDiagnosticSceneCheckIntervalSeconds = 0.1f;
    private const float ImpactOutputDiagnosticSceneTimeoutSeconds = 3f;
    private const int ImpactOutputDiagnosticRequiredSceneFrames = 3;
    /// <summary>
    /// Each synchronisation ring stays up for 6 reads of 0.1 s before the next is shown. The 5 s
    /// timeout allows about 50 reads, or roughly 8 ring changes.
    /// </summary>
    private const float ImpactOutputDiagnosticPhaseRingStepSeconds = 0.6f;
    private const float ImpactOutputDiagnosticPhaseRingReadIntervalSeconds = 0.1f;
    private const float ImpactOutputDiagnosticPhaseRingTimeoutSeconds = 5f;
    /// <summary>
    /// Upper bound, in real seconds, on how long a diagnostic hold can keep the game paused.
    /// </summary>
    private const float ImpactOutputDiagnosticWatchdogSeconds = 25f;

    /// <summary>
    /// Switches overlay, impact ring, and diagnostic output coordinates together with the
    /// verified Initial/Used pair. Existing markers are repositioned from their stored
    /// camera coordinates so the mode switch affects the current output as well.
    /// </summary>
    private void SetPerspectiveOutputMode(bool corrected, string shortcut)
    {
        // Nothing changes if the camera refuses the switch. Otherwise every marker with a stored
        // camera point is moved to that point's new output position. Markers without one, such as
        // rings, stay put, and each marker keeps its z.
        if (!Singleton<SmartCamera>.Instance.SetCorrectedPerspectiveOutputEnabled(corrected))
        {
            UnityEngine.Debug.LogWarning("Perspective coordinate mode request " + shortcut + " ignored because no verified Initial/Used transform pair exists");
            return;
        }
        int repositioned = 0;
        foreach (object obj in this.arrowMarkerContainer.transform)
        {
            Transform markerTransform = (Transform)obj;
            ArrowMarker arrowMarker = markerTransform.GetComponent<ArrowMarker>();
            Vector2 cameraPoint;
            if (arrowMarker == null || !arrowMarker.TryGetCameraImpactPoint(out cameraPoint))
            {
                continue;
            }
            Vector2 outputPoint;
            if (!Singleton<SmartCamera>.Instance.TryTransformCameraPointToActiveOutput(cameraPoint, out outputPoint))
            {
                continue;
            }
            Vector2 unityScreenPoint = new Vector2(outputPoint.x, (float)Screen.height - outputPoint.y);
            markerTransform.position = new Vector3(unityScreenPoint.x, unityScreenPoint.y, markerTransform.position.z);
            repositioned++;
        }
        UnityEngine.Debug.Log(string.Format("Perspective coordinate mode selected by {0}: mode={1} repositionedMarkers={2}", shortcut, corrected ? "Used corrected" : "Initial ArUco", repositioned));
    }
    private static string GetImpactOutputDiagnosticModeLabel()
    {
        // Label for the mode currently used by SmartCamera.
        return Singleton<SmartCamera>.Instance.UsesCorrectedPerspectiveOutput ? "Used (J+)" : "Initial (J-)";
    }

    /// <summary>
    /// The same output point is passed for both point parameters. It returns false when SmartCamera
    /// did not save the annotated frame; otherwise it logs the change metrics it reported.
    /// </summary>
    private bool TrySaveImpactOutputDiagnosticMarkerViewForPhaseRing(string imageNameSuffix, string coordinateMode, bool isActualHandoffView, Vector2 outputScreenPoint, string viewName, int phaseRing)
    {
        int impactChange;
        double impactChangeRatio;
        bool markerCameraEvidence;
        double localCurrentChangeRatio, localReferenceChangeRatio;
        int localChange;
        double localChangeRatio;
        if (!Singleton<SmartCamera>.Instance.TrySaveImpactOutputDiagnosticAnnotatedFrameForPhaseRing(
            imageNameSuffix,
            coordinateMode,
            isActualHandoffView,
            outputScreenPoint,
            outputScreenPoint,
            phaseRing,
            out impactChange,
            out impactChangeRatio,
            out markerCameraEvidence,
            out localCurrentChangeRatio,
            out localReferenceChangeRatio,
            out localChange,
            out localChangeRatio))
        {
            return false;
        }
        UnityEngine.Debug.Log(string.Format("Impact output diagnostic saved {0} marker view: phaseRing={1} phaseRingChange={2}px/{3:0.00}% mode={4} markerCameraEvidence={5} localChange={6}px/{7:0.00}% whiteDifference={8:0.0}%/{9:0.0}", viewName, phaseRing, impactChange, impactChangeRatio, coordinateMode, markerCameraEvidence, localChange, localChangeRatio, localCurrentChangeRatio, localReferenceChangeRatio));
        return true;
    }

    /// <summary>
    /// Cycles through the ring ids, showing each for 0.6 s and reading every 0.1 s. Only rings
    /// inside min..max are offered to tryCapture. It stops on the first successful capture, when
    /// the hold ends or after 5 s. With {1,2,3} and 2..3, ring 1 is never captured, and after 3 it
    /// wraps back to 1.
    /// </summary>
    private IEnumerator WaitForImpactOutputDiagnosticPhaseRing(int[] phaseRings, int minimumAcceptedPhaseRing, int maximumAcceptedPhaseRing, System.Func<int, bool> tryCapture, string phaseName, System.Action<bool> completed)
    {
        // Invalid input reports failure through completed and never shows a ring.
        if (phaseRings == null || phaseRings.Length == 0 || tryCapture == null)
        {
            if (completed != null)
            {
                completed(false);
            }
            yield break;
        }
        int phaseRingIndex = 0;
        float elapsedSeconds = 0f;
        float phaseRingElapsedSeconds = 0f;
        if (!this.ShowImpactOutputDiagnosticPhaseRing(phaseRings[phaseRingIndex]))
        {
            if (completed != null)
            {
                completed(false);
            }
            yield break;
        }
        // A frame and end of frame pass after each ring change, so the camera reads only once the
        // ring has been rendered.
        yield return null;
        yield return new WaitForEndOfFrame();
        while (this.impactOutputDiagnosticHoldActive && elapsedSeconds < ImpactOutputDiagnosticPhaseRingTimeoutSeconds)
        {
            int shownPhaseRing = phaseRings[phaseRingIndex];
            if (shownPhaseRing >= minimumAcceptedPhaseRing && shownPhaseRing <= maximumAcceptedPhaseRing && tryCapture(shownPhaseRing))
            {
                if (completed != null)
                {
                    completed(true);
                }
                yield break;
            }
            yield return new WaitForSecondsRealtime(ImpactOutputDiagnosticPhaseRingReadIntervalSeconds);
            elapsedSeconds += ImpactOutputDiagnosticPhaseRingReadIntervalSeconds;
            phaseRingElapsedSeconds += ImpactOutputDiagnosticPhaseRingReadIntervalSeconds;
            if (phaseRingElapsedSeconds >= ImpactOutputDiagnosticPhaseRingStepSeconds)
            {
                phaseRingElapsedSeconds = 0f;
                phaseRingIndex = (phaseRingIndex + 1) % phaseRings.Length;
                if (!this.ShowImpactOutputDiagnosticPhaseRing(phaseRings[phaseRingIndex]))
                {
                    if (completed != null)
                    {
                        completed(false);
                    }
                    yield break;
                }
                yield return null;
                yield return new WaitForEndOfFrame();
            }
        }
        UnityEngine.Debug.LogWarning(string.Format("Impact output diagnostic did not receive synchronisation ring {0}-{1} from the camera during {2} after {3:0.0}s", minimumAcceptedPhaseRing, maximumAcceptedPhaseRing, phaseName, elapsedSeconds));
        if (completed != null)
        {
            completed(false);
        }
    }

    /// <summary>
    /// Saves image 17 in the current, usually corrected, mode: yellow rings at all known hits,
    /// confirmed by camera sight of synchronisation ring 2 or 3. If the hit cannot be projected,
    /// image 17 is skipped and the alternate capture starts directly. Without confirmation a
    /// separate frame is saved and image 18 is skipped as well.
    /// </summary>
    private IEnumerator CaptureImpactOutputDiagnosticActiveMarkerScene(Vector2 cameraImpactPoint)
    {
        Vector2 outputScreenPoint;
        if (!Singleton<SmartCamera>.Instance.TryTransformCameraPointToActiveOutput(cameraImpactPoint, out outputScreenPoint))
        {
            UnityEngine.Debug.LogWarning("Impact output diagnostic could not calculate the active marker coordinate; skipping image 17");
            this.impactOutputDiagnosticActiveFrameCaptured = true;
            base.StartCoroutine(this.CaptureImpactOutputDiagnosticAlternateMarkerScene(cameraImpactPoint));
            yield break;
        }

        List<Vector2> knownCameraPoints = this.GetKnownImpactOutputCameraPoints(cameraImpactPoint);
        if (!this.ShowImpactOutputDiagnosticMarkers(knownCameraPoints))
        {
            UnityEngine.Debug.LogWarning("Impact output diagnostic could not create the static yellow J+ rings; image 17 is skipped");
        }
        bool saved = false;
        yield return this.WaitForImpactOutputDiagnosticPhaseRing(new int[] { 1, 2, 3 }, 2, 3, (phaseRing) => this.TrySaveImpactOutputDiagnosticMarkerViewForPhaseRing(
            "17-impact-output-control-active", 
            "Used (J+)", 
            true, 
            outputScreenPoint, 
            "Used (J+)", 
            phaseRing), "Used (J+)", (success) => saved = success);
        // If the hold ended meanwhile, through the watchdog, a reset or a cancel, nothing else is
        // done.
        if (!this.impactOutputDiagnosticHoldActive)
        {
            yield break;
        }
        if (!saved)
        {
            // A waiting screenshot without camera confirmation is ambiguous: it may come
            // from the normal Unity camera before synchronisation ring 2 has been rendered.
            Singleton<SmartCamera>.Instance.SaveImpactOutputDiagnosticNoCameraConfirmationFrame(
                "17-impact-output-control-active-no-camera-confirmation", 
                "Used (J+)",
                "The camera did not see synchronisation ring 2 or 3 while the J+ rings remained visible.");
            this.ClearImpactOutputDiagnosticMarkers();
            this.ClearImpactOutputDiagnosticPhaseRing();
            this.impactOutputDiagnosticActiveFrameCaptured = true;
            this.impactOutputDiagnosticAlternateFrameCaptured = true;
            this.CompleteImpactOutputDiagnosticHoldIfReady();
            yield break;
        }
        this.ClearImpactOutputDiagnosticMarkers();
        this.ClearImpactOutputDiagnosticPhaseRing();
        if (!this.impactOutputDiagnosticHoldActive)
        {
            yield break;
        }
        this.impactOutputDiagnosticActiveFrameCaptured = true;
        base.StartCoroutine(this.CaptureImpactOutputDiagnosticAlternateMarkerScene(cameraImpactPoint));
        yield break;
    }

    /// <summary>
    /// Saves image 18 in the initial mode, confirmed by rings 5 or 6. The mode is switched only
    /// when the original mode was recorded and a correction exists; otherwise the label says no
    /// alternative exists. Rings are cleared and the mode restored whether or not the save worked.
    /// </summary>
    private IEnumerator CaptureImpactOutputDiagnosticAlternateMarkerScene(Vector2 cameraImpactPoint)
    {
        bool temporarilySwitchedMode = this.impactOutputDiagnosticOriginalPerspectiveOutputModeKnown && Singleton<SmartCamera>.Instance.HasPerspectiveOutputCorrection;
        if (temporarilySwitchedMode)
        {
            this.SetPerspectiveOutputMode(false, "diagnostic J-");
        }
        Vector2 outputScreenPoint;
        if (!Singleton<SmartCamera>.Instance.TryTransformCameraPointToActiveOutput(cameraImpactPoint, out outputScreenPoint))
        {
            UnityEngine.Debug.LogWarning("Impact output diagnostic could not calculate the alternate marker coordinate; skipping image 18");
            this.RestoreImpactOutputDiagnosticPerspectiveMode();
            this.impactOutputDiagnosticAlternateFrameCaptured = true;
            this.CompleteImpactOutputDiagnosticHoldIfReady();
            yield break;
        }
        string alternateMode = temporarilySwitchedMode ? "Initial (J-)" : "Alternative unavailable (no verified Initial/Used pair)";
        List<Vector2> knownCameraPoints = this.GetKnownImpactOutputCameraPoints(cameraImpactPoint);
        this.ShowImpactOutputDiagnosticMarkers(knownCameraPoints);
        bool saved = false;
        yield return this.WaitForImpactOutputDiagnosticPhaseRing(new int[] { 4, 5, 6 }, 5, 6, (phaseRing) => this.TrySaveImpactOutputDiagnosticMarkerViewForPhaseRing(
            "18-impact-output-control-alternate", 
            alternateMode, 
            false, 
            outputScreenPoint, 
            "Initial (J-)", 
            phaseRing), "Initial (J-)", (success) => saved = success);
        if (this.impactOutputDiagnosticHoldActive && !saved)
        {
            Singleton<SmartCamera>.Instance.SaveImpactOutputDiagnosticNoCameraConfirmationFrame(
                "18-impact-output-control-alternate-no-camera-confirmation", 
                alternateMode,
                "The camera did not see synchronisation ring 5 or 6 while the J- rings remained visible.");
        }
        this.ClearImpactOutputDiagnosticMarkers();
        this.ClearImpactOutputDiagnosticPhaseRing();
        this.RestoreImpactOutputDiagnosticPerspectiveMode();
        if (!this.impactOutputDiagnosticHoldActive)
        {
            yield break;
        }
        // Marking the last frame done lets CompleteImpactOutputDiagnosticHoldIfReady end the hold.
        this.impactOutputDiagnosticAlternateFrameCaptured = true;
        this.CompleteImpactOutputDiagnosticHoldIfReady();
        yield break;
    }

    /// <summary>
    /// Polls for up to 3 s until SmartCamera saves the unmarked post-white frame, then starts the
    /// marker stage. On timeout it saves a timeout frame and marks all three stages done, so the
    /// hold completes at once and the deferred hit is applied.
    /// </summary>
    private IEnumerator CaptureImpactOutputDiagnosticRawScene(Vector2 impactPoint, Vector2 cameraImpactPoint)
    {
        float elapsedSeconds = 0f;
        yield return new WaitForEndOfFrame();
        while (this.impactOutputDiagnosticHoldActive && elapsedSeconds < ImpactOutputDiagnosticSceneTimeoutSeconds)
        {
            double currentWhiteDifference;
            double referenceWhiteDifference;
            if (Singleton<SmartCamera>.Instance.TrySaveImpactOutputDiagnosticRawFrame(out currentWhiteDifference, out referenceWhiteDifference))
            {
                UnityEngine.Debug.Log(string.Format("Impact output diagnostic saved the unmarked post-white scene: wait={0:0.00}s output=({1:0.0},{2:0.0}) impactCamera=({3:0.0},{4:0.0}) whiteDifference={5:0.0}%/{6:0.0}", elapsedSeconds, impactPoint.x, impactPoint.y, cameraImpactPoint.x, cameraImpactPoint.y, currentWhiteDifference, referenceWhiteDifference));
                this.impactOutputDiagnosticRawFrameCaptured = true;
                this.StartImpactOutputDiagnosticMarker(impactPoint, cameraImpactPoint);
                yield break;
            }
            yield return new WaitForSecondsRealtime(ImpactOutputDiagnosticSceneCheckIntervalSeconds);
            elapsedSeconds += ImpactOutputDiagnosticSceneCheckIntervalSeconds;
        }
        if (!this.impactOutputDiagnosticHoldActive)
        {
            yield break;
        }
        Singleton<SmartCamera>.Instance.SaveImpactOutputDiagnosticWhiteTimeoutFrame();
        UnityEngine.Debug.LogWarning("Impact output diagnostic could not save the unmarked post-white scene; saved a timeout frame and continuing through the normal result path");
        this.impactOutputDiagnosticRawFrameCaptured = true;
        this.impactOutputDiagnosticActiveFrameCaptured = true;
        this.impactOutputDiagnosticAlternateFrameCaptured = true;
        this.CompleteImpactOutputDiagnosticHoldIfReady();
        yield break;
    }

    /// <summary>
    /// The hold ends only once the raw, active and alternate stages are all marked done and it is
    /// still active.
    /// </summary>
    private void CompleteImpactOutputDiagnosticHoldIfReady()
    {
        if (this.impactOutputDiagnosticHoldActive && this.impactOutputDiagnosticRawFrameCaptured && this.impactOutputDiagnosticActiveFrameCaptured && this.impactOutputDiagnosticAlternateFrameCaptured)
        {
            this.CompleteImpactOutputDiagnosticHold();
        }
    }

    /// <summary>
    /// If the hold is still active after 25 s of real time, the watchdog forces completion. It
    /// clears its own handle first, so CompleteImpactOutputDiagnosticHold does not stop the
    /// coroutine that is calling it.
    /// </summary>
    private IEnumerator ImpactOutputDiagnosticWatchdog()
    {
        yield return new WaitForSecondsRealtime(ImpactOutputDiagnosticWatchdogSeconds);
        this.impactOutputDiagnosticWatchdog = null;
        if (!this.impactOutputDiagnosticHoldActive)
        {
            yield break;
        }
        UnityEngine.Debug.LogWarning(string.Format("Impact output diagnostic watchdog released the paused game after {0:0} seconds", ImpactOutputDiagnosticWatchdogSeconds));
        this.CompleteImpactOutputDiagnosticHold();
        yield break;
    }

    /// <summary>
    /// Ends a deferred hit in a fixed order. The rings go first and the queued marker comes only
    /// after them. The hold is reset before unpausing, because Update re-pauses while it is active.
    /// The finally block releases the input lock even if the game callback throws.
    /// </summary>
    private void CompleteImpactOutputDiagnosticHold()
    {
        if (this.impactOutputDiagnosticWatchdog != null)
        {
            base.StopCoroutine(this.impactOutputDiagnosticWatchdog);
            this.impactOutputDiagnosticWatchdog = null;
        }
        // Impact-triggering marker is deliberately created only after the retained
        // diagnostic frames are saved, otherwise the completed screenshot can be blocked.
        this.ClearImpactOutputDiagnosticMarkers();
        this.ClearImpactOutputDiagnosticPhaseRing();
        this.RestoreImpactOutputDiagnosticPerspectiveMode();
        this.CreateQueuedImpactOutputDiagnosticMarker();
        Singleton<SmartCamera>.Instance.ClearImpactOutputDiagnostic();
        this.ResetImpactOutputDiagnosticState();
        Singleton<PauseManager>.Instance.IsPaused = false;
        try
        {
            this.ApplyPendingImpactOutputResult();
        }
        finally
        {
            this.ReleaseImpactInputAfterAppliedResult();
            this.RestoreMarkerContainerLayerIfUnused();
        }
    }

    /// <summary>
    /// Same ending as CompleteImpactOutputDiagnosticHold, but without the watchdog or the lock
    /// release; arrowDetectionCoroutine releases the lock right after.
    /// </summary>
    private void CancelImpactOutputDiagnosticHoldForNormalFlow()
    {
        this.ClearImpactOutputDiagnosticMarkers();
        this.ClearImpactOutputDiagnosticPhaseRing();
        this.RestoreImpactOutputDiagnosticPerspectiveMode();
        this.CreateQueuedImpactOutputDiagnosticMarker();
        Singleton<SmartCamera>.Instance.ClearImpactOutputDiagnostic();
        this.ResetImpactOutputDiagnosticState();
        Singleton<PauseManager>.Instance.IsPaused = false;
        this.ApplyPendingImpactOutputResult();
        this.RestoreMarkerContainerLayerIfUnused();
    }

    /// <summary>
    /// Switches back only when the original mode was recorded, a correction exists and the current
    /// mode differs, so the mode is never changed needlessly.
    /// </summary>
    private void RestoreImpactOutputDiagnosticPerspectiveMode()
    {
        if (!this.impactOutputDiagnosticOriginalPerspectiveOutputModeKnown
            || this.smartCamera == null
            || !this.smartCamera.HasPerspectiveOutputCorrection
            || this.smartCamera.UsesCorrectedPerspectiveOutput == this.impactOutputDiagnosticOriginalPerspectiveOutputMode)
        {
            return;
        }
        this.SetPerspectiveOutputMode(this.impactOutputDiagnosticOriginalPerspectiveOutputMode, this.impactOutputDiagnosticOriginalPerspectiveOutputMode ? "diagnostic restore J+" : "diagnostic restore J-");
    }

    private void ResetImpactOutputDiagnosticState()
    {
        // Clearing the hold flag also stops Update from forcing the pause.
        this.impactOutputDiagnosticHoldActive = false;
        this.impactOutputDiagnosticCaptureStarted = false;
        this.impactOutputDiagnosticRawFrameCaptured = false;
        this.impactOutputDiagnosticActiveFrameCaptured = false;
        this.impactOutputDiagnosticAlternateFrameCaptured = false;
        this.impactOutputDiagnosticOriginalPerspectiveOutputMode = false;
        this.impactOutputDiagnosticOriginalPerspectiveOutputModeKnown = false;
        this.impactOutputDiagnosticPendingMarker = false;
        this.impactOutputDiagnosticPendingMarkerPoint = Vector2.zero;
        this.impactOutputDiagnosticPendingCameraPoint = Vector2.zero;
    }

    /// <summary>
    /// Simulates a hit at the mouse position. OnImpact is unsubscribed while the fake sensor event
    /// fires and during the wait, then subscribed again. The mouse y is flipped here and flipped
    /// back in applyArrowHit: at height 1080, (300,200) becomes (300,880), then the hit lands at
    /// (300,200).
    /// </summary>
    private IEnumerator fakeArrowImpact(float mouseX, float mouseY)
    {
        Singleton<PauseManager>.Instance.IsPaused = true;
        Singleton<ImpactSensor>.Instance.MyImpactCallback -= this.OnImpact;
        Singleton<ImpactSensor>.Instance.FakeInvoke();
        yield return new WaitForSecondsRealtime(Singleton<GlobalSettings>.Instance.PauseAfterHit);
        Singleton<ImpactSensor>.Instance.MyImpactCallback += this.OnImpact;
        Singleton<PauseManager>.Instance.IsPaused = false;
        List<Vector2> hitPositionsScreen = new List<Vector2>();
        hitPositionsScreen.Add(new Vector2(mouseX, (float)Screen.height - mouseY));
            this.applyArrowHit(hitPositionsScreen);
		yield break;
	}

	/// <summary>
	/// Resumes from the pause menu. A stored background retry takes precedence and runs once.
	/// Otherwise, after pulling arrows, a fresh background is captured before detection resumes;
	/// with no pulled arrows play resumes directly.
	/// </summary>
	private void continueAfterPause()
	{
		Cursor.visible = false;
		this.pauseMenuScreen.SetActive(false);
        if (this.backgroundRetryAction != null)
        {
            System.Action retry = this.backgroundRetryAction;
            this.backgroundRetryAction = null;
            retry();
            return;
        }
        if (this.pullingArrows)
		{
			this.EnableImpactDetection = false;
			this.CreateBackgroundImage(new ArrowDetectionController.CameraSuccessCallback(this.onBackgroundImageAfterPullArrows));
		}
		else
		{
			this.onBackgroundImageAfterPullArrows(true);
		}
	}

	/// <summary>
	/// Pausing always sets pullingArrows, so the next Continue recaptures the background.
	/// </summary>
	private void startPause()
	{
		Cursor.visible = true;
		this.pauseMenuScreen.SetActive(true);
		this.pauseMenuScreen.transform.Find("TextPull").GetComponent<TextMeshProUGUI>().SetText("You can pull out your arrows now, if needed");
		this.pullingArrows = true;
		Singleton<PauseManager>.Instance.IsPaused = true;
		this.EnableImpactDetection = false;
	}

	/// <summary>
	/// Removes all markers, then captures a new background with impacts locked and the white frame
	/// shown. In mouse-click mode it reports success at once with nothing captured.
	/// </summary>
	public void CreateBackgroundImage(ArrowDetectionController.CameraSuccessCallback callback)
	{
		this.ResetArrowMarkers();
		if (this.EnableMouseClickImpacts)
		{
			callback(true);
			return;
		}
		this.EnableImpactDetection = false;
		Singleton<ImpactSensor>.Instance.BeginImpactLock();
		this.whiteBackground.gameObject.SetActive(true);
		this.backgroundCaptureCoroutine = base.StartCoroutine(this.backgroundImageCoroutine(callback));
	}

	/// <summary>
	/// Waits 0.1 s of real time for the white frame to appear, then makes a single capture attempt;
	/// an exception counts as failure. The overlay and the handle are cleared before the callback,
	/// so the callback can start another capture.
	/// </summary>
	private IEnumerator backgroundImageCoroutine(ArrowDetectionController.CameraSuccessCallback callback)
	{
		this.whiteBackground.gameObject.SetActive(true);
		yield return new WaitForSecondsRealtime(0.1f);
        bool success = false;
        try
        {
            success = Singleton<SmartCamera>.Instance.SaveBackgroundImage();
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogException(ex);
        }
        GaltedorLog.Essential(success
            ? "Fresh game background capture accepted within the single white-background deadline"
            : "Fresh game background capture failed; no second timeout attempt; previous background retained");
        this.whiteBackground.gameObject.SetActive(false);
        this.backgroundCaptureCoroutine = null;
        callback(success);
		yield break;
	}

	private void ShowError(string msg)
	{
		UnityEngine.Debug.LogError("Arrow detection error: " + msg);
	}

	/// <summary>
	/// Clears the tracked ring lists first so their bookkeeping and draw order reset, then destroys
	/// every child of the container. Destroy is deferred, so iterating the children while
	/// destroying them is allowed.
	/// </summary>
	public void ResetArrowMarkers()
    {
        this.ClearCalibrationOutputControlMarkers();
        this.ClearImpactOutputDiagnosticMarkers();
        this.ClearImpactOutputDiagnosticPhaseRing();
        foreach (object obj in this.arrowMarkerContainer.transform)
        {
            UnityEngine.Object.Destroy(((Transform)obj).gameObject);
        }
    }

    /// <summary>
    /// Releases the impact lock. On success detection resumes and the game unpauses. On failure the
    /// game stays paused with the menu shown again, so the next Continue retries the capture.
    /// </summary>
    private void onBackgroundImageAfterPullArrows(bool success)
    {
        Singleton<ImpactSensor>.Instance.EndImpactLockAndClear();
        this.EnableImpactDetection = success;
        this.SetPauseSafely(!success);
        if (!success)
        {
            Cursor.visible = true;
            this.pauseMenuScreen.SetActive(true);
            UnityEngine.Debug.LogError("Arrow detection remains paused because no fresh camera background could be captured");
        }
    }

	/// <summary>
	/// Cancelling resets all impact processing before notifying the listener, so the listener
	/// starts from an idle, unpaused state.
	/// </summary>
	public void OnPauseMenuCancel()
	{
		Cursor.visible = true;
		this.pauseMenuScreen.SetActive(false);
        this.ResetImpactProcessingForGameChange();
		if (this.GameCancelledCallback != null)
		{
			this.GameCancelledCallback();
		}
	}

	public void OnPauseMenuContinue()
	{
		this.continueAfterPause();
	}

	/// <summary>
	/// The same key or button opens the pause menu, or continues when it is already open.
	/// </summary>
	public void TogglePause()
	{
		if (this.pauseMenuScreen.activeSelf)
		{
			this.continueAfterPause();
			return;
		}
		this.startPause();
	}

	/// <summary>
	/// Receives hit positions in Unity screen coordinates, with the origin at the bottom left. A
	/// failed detection sends one point at (0, Screen.height).
	/// </summary>
	public ArrowDetectionController.ArrowImpactDelegate ArrowImpactCallback;

	public ArrowDetectionController.GameCancelledDelegate GameCancelledCallback;

	/// <summary>
	/// Prefab used for every marker and ring; rings need an ArrowMarker component on it, or each
	/// instance is destroyed.
	/// </summary>
	public GameObject ArrowMarker;

	private GameObject arrowMarkerContainer;

	private Image whiteBackground;

	private GameObject pauseMenuScreen;

	private GameObject noArrowsDetectedMessage;

	private GameObject cameraCalibration;

	private readonly List<GameObject> calibrationOutputControlMarkers = new List<GameObject>();
    private readonly List<GameObject> impactOutputDiagnosticMarkers = new List<GameObject>();
    /// <summary>
    /// −1 means the container's original sibling index is not currently recorded.
    /// </summary>
    private int markerContainerOriginalSiblingIndex = -1;

	private bool showOnSetupStatus;

	private ArrowDetectionController.CameraSuccessCallback cameraSuccessCallback;

	/// <summary>
	/// Set when the player may have pulled arrows, so Continue captures a new background first.
	/// </summary>
	private bool pullingArrows = false;

	/// <summary>
	/// Guards against overlapping detection passes; cleared in the coroutine's finally block and in
	/// ResetImpactProcessingForGameChange.
	/// </summary>
	private bool arrowDetectionInProgress;
	/// <summary>
	/// Pending delayed unlock started by ReleaseImpactInputAfterAppliedResult.
	/// </summary>
	private Coroutine impactUnlockCoroutine;
    private Coroutine activeImpactCoroutine;
    private Coroutine backgroundCaptureCoroutine;
    /// <summary>
    /// One-shot retry that continueAfterPause runs in place of the normal resume.
    /// </summary>
    private System.Action backgroundRetryAction;

	private string cameraCalibrationError = "";

	/// <summary>
	/// Set by StartSetup so that OnEnable subscribes to the sensor again.
	/// </summary>
	private bool impactCallbackRequested;

    [SerializeField]
    private bool enableCameraDebugging = false;

    private bool enableDetectionDebugging = false;
    private bool developerModeEnabled;
    private bool impactOutputDiagnosticEnabled;
    /// <summary>
    /// True while a diagnostic hold keeps the game paused and the hit result deferred.
    /// </summary>
    private bool impactOutputDiagnosticHoldActive;
    private bool impactOutputDiagnosticCaptureStarted;
    /// <summary>
    /// Completion flags for the three diagnostic stages: raw, active and alternate.
    /// </summary>
    private bool impactOutputDiagnosticRawFrameCaptured;
    private bool impactOutputDiagnosticActiveFrameCaptured;
    private bool impactOutputDiagnosticAlternateFrameCaptured;
    private bool impactOutputDiagnosticOriginalPerspectiveOutputMode;
    /// <summary>
    /// True only once the pre-diagnostic perspective mode has been stored for restoring.
    /// </summary>
    private bool impactOutputDiagnosticOriginalPerspectiveOutputModeKnown;

    /// <summary>
    /// Marker queued during a diagnostic, created only after the frames are saved.
    /// </summary>
    private bool impactOutputDiagnosticPendingMarker;
    private Vector2 impactOutputDiagnosticPendingMarkerPoint;
    private Vector2 impactOutputDiagnosticPendingCameraPoint;
    private Coroutine impactOutputDiagnosticWatchdog;
    /// <summary>
    /// Converted hit points held back during a diagnostic, applied exactly once.
    /// </summary>
    private List<Vector2> pendingImpactOutputPoints;
    private SmartCamera smartCamera;
    private GameObject impactOutputDiagnosticPhaseRing;
    /// <summary>
    /// OR of requested exposure bits, used by the next automatic calibration.
    /// </summary>
    private int pendingAutomaticExposureNeighborMask;

    private Stopwatch cameraCalibrationStopwatch;

    /// <summary>
    /// Enumerator of the running status loop, kept so it can be stopped.
    /// </summary>
    private IEnumerator setupStatusSender;

    /// <summary>
    /// True only after the latest calibration in this setup run succeeded.
    /// </summary>
    private bool cameraCalibrationDone;

    public delegate void ArrowImpactDelegate(List<Vector2> hitPositionsScreen);

    public delegate void CameraSuccessCallback(bool success);

    public delegate void GameCancelledDelegate();
}
