using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgprocModule;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;


/// <summary>
/// Locates the projected calibration field and converts camera image coordinates
/// into playfield coordinates.
///
/// Responsibilities:
/// <list type="bullet">
/// <item><description>Camera optics preparation and camera parameter tuning before calibration.</description></item>
/// <item><description>ArUco marker-based calibration of camera-to-playfield mapping.</description></item>
/// <item><description>Imaging-geometry refinement with independent validation of base and refined geometry.</description></item>
/// </list>
/// </summary>
public partial class SmartCamera : Singleton<SmartCamera>
{

    //--------------------------------------------------------------------------
    // Calibration lifecycle
    //--------------------------------------------------------------------------

    public IEnumerator setupPerspectiveCorrection(Action<ImageGenerator.CalibrationProjectionPattern> showCalibrationPattern,
                                                   int screenWidth,
                                                   int screenHeight,
                                                   bool tuneCameraParameters,
                                                   Func<IEnumerator> calibrateGeometry = null,
                                                   List<int> requestedCameraParameters = null,
                                                   int additionalExposureNeighborMask = 0,
                                                   Action<List<Vector2>> showCalibrationImpactPositions = null)
    {
        // Bits outside AllExposureNeighborMasks are dropped, so only recognised exposure-neighbour
        // requests reach the tuning step.
        additionalExposureNeighborMask &= AllExposureNeighborMasks;
        // Extra exposure-neighbour requests only matter when camera parameters are tuned. In Quick
        // Setup they are logged and cleared.
        if (!tuneCameraParameters && additionalExposureNeighborMask != 0)
        {
            Debug.Log("Additional J exposure-neighbor requests ignored because Quick Setup remains unchanged");
            additionalExposureNeighborMask = 0;
        }

        // Every run starts uncalibrated with no output correction, no diagnostic and no preview,
        // so nothing from an earlier run can be mistaken for this run's result.
        IsCalibrated = false;
        ClearPerspectiveOutputCorrection();
        ClearImpactOutputDiagnostic();
        // Starts as an all-zero 3x3 double matrix. Field acquisition later replaces it with the
        // real homography.
        PerspectiveTransform = Mat.zeros(3, 3, CvType.CV_64FC1);
        this.screenWidth = screenWidth;
        this.screenHeight = screenHeight;
        CalibrationPreviewImage?.release();
        CalibrationPreviewImage = null;
        perspectiveControlSucceeded = false;
        CalibrationError = "";
            CalibrationWarning = "";
            CalibrationGeometrySummary = "";
            // The settling budgets and discard count are reset to fixed values at the start of
            // each run.
            calibrationSettlingFrameBudget = 9;
            calibrationPatternSettlingFrameBudget = 9;
            calibrationSettlingDiscardFrames = 3;
            // Quick Setup counts as already tuned. On the tuning path this stays false unless
            // AutoTuneProjectedMarkerCameraParameters sets it, and the check after tuning depends
            // on that.
            projectedMarkerTuningSucceeded = !tuneCameraParameters;
    // The selected calibration parameters are regenerated for this run.
    hasSelectedCalibrationParameters = false;
    // Negative thresholds are passed only for automatic calibration. Quick Setup keeps whatever
    // secondary Canny thresholds are currently set.
    selectedCalibrationReason = "";
    if (tuneCameraParameters) {
        SetImpactSecondaryCannyThresholds(-1, -1, "new automatic calibration");
    }
        // The optical selection is cleared. If preparation does not set it again, the later log
        // line reports -1 for focus and white balance.
        hasSelectedOpticalParameters = false;
        selectedFocus = -1;
        selectedWhiteBalance = -1;

        // Holds the final camera frame. It stays null if calibration ends before the reference
        // capture.
        Mat out_img = null;
        using (Mat search_img = new Mat())
        {
            // Pause frame grabbing during optical preparation and calibration;
            // it is resumed whenever calibration ends.
            imageProvider.PauseGrabbing = true;
            // The outer finally resumes grabbing on every exit. That includes yield break, an
            // exception, and the caller disposing this coroutine early.
            try
            {
            // The preparation coroutine is stepped by hand because C# forbids yield return inside
            // a try block that has a catch. MoveNext is wrapped in try/catch and the yield sits
            // outside it.
            IEnumerator opticalPreparation = PrepareCameraOptics(showCalibrationPattern, requestedCameraParameters, !tuneCameraParameters);
            bool opticalPreparationInterrupted = false;
            while (true)
            {
                try
                {
                    // Each inner step costs one frame here, whatever the inner step yielded,
                    // because only null is passed to Unity.
                    if (!opticalPreparation.MoveNext()) break;
                }
                catch (Exception e)
                {
                    // A driver or readback exception only ends preparation. It is logged and
                    // flagged so the camera parameters can be reasserted, and calibration goes on.
                    opticalPreparationInterrupted = true;
                    Debug.LogWarning("Camera optical preparation encountered a driver/readback problem and was stopped without aborting calibration: " + e.Message);
                    GaltedorLog.Essential("Camera optical preparation warning: " + e.Message + "; calibration continues");
                    break;
                }
                yield return null;
            }
            try
            {
                // Disposing runs any pending finally blocks inside the stopped preparation
                // iterator. Failures there are logged and ignored.
                if (opticalPreparation is IDisposable preparationDisposable) preparationDisposable.Dispose();
            }
            catch (Exception e)
            {
                Debug.LogWarning("Camera optical preparation cleanup warning ignored so calibration can continue: " + e.Message);
            }
            // Recovery runs only after an interrupted preparation. If the camera rejects the
            // values, the current camera values are kept.
            if (opticalPreparationInterrupted)
            {
                try
                {
                    // An interrupted preparation may have left the camera with
                    // partially applied values; reassert the requested ones.
                    ApplyCalibrationCameraParameters(GetRequestedOrCurrentCalibrationCameraParameters(requestedCameraParameters));
                }
                catch (Exception e)
                {
                    Debug.LogWarning("Camera parameter recovery after optical warning was not accepted; calibration still continues with current camera values: " + e.Message);
                }
            }

            Debug.Log(string.Format("Start calibration of perspective transform; tuneCameraParameters={0} additionalExposureNeighborMask={1}", tuneCameraParameters, additionalExposureNeighborMask));

            // Quick Setup path: use the stored or requested parameters, lock the field from the
            // ArUco markers, then restore those parameters. There is no candidate search.
            if (!tuneCameraParameters)
            {
                // Quick Setup keeps the stored camera parameters and only locks
                // the projected field from the ArUco markers.
                projectedMarkerTuningSucceeded = true;
                UnityEngine.Debug.Log("Quick setup uses stored camera parameters; skipping projected marker camera parameter tuning");

                // The chosen parameters are fixed before the field search so that
                // LockProjectedFieldFromArucoMarkers works with them.
                selectedCalibrationParameters = GetRequestedOrCurrentCalibrationCameraParameters(requestedCameraParameters);
                selectedCalibrationReason = "Quick Setup slider camera parameters";
                hasSelectedCalibrationParameters = true;
                UnityEngine.Debug.Log(string.Format(
                    "Quick Setup selected camera parameters: {0}",
                    selectedCalibrationParameters));
                // The search state carries the result and the scoring mask back from the
                // acquisition coroutine.
                ArUcoFieldSearchState quickSetupFieldSearch = new ArUcoFieldSearchState();
                IEnumerator quickSetupFieldAcquisition = LockProjectedFieldFromArucoMarkers(selectedCalibrationParameters, search_img, showCalibrationPattern, quickSetupFieldSearch);
                while (quickSetupFieldAcquisition.MoveNext()) yield return null;
                // The scoring mask is not used after Quick Setup acquisition, so it is released
                // here. The null-conditional covers a search that never produced one.
                quickSetupFieldSearch.LockedScoringMask?.release();
                // A failed lock is only logged. The flow still reaches AcquireCalibrationField
                // below, which decides IsCalibrated.
                if (!quickSetupFieldSearch.Succeeded)
                {
                    GaltedorLog.Essential("Quick Setup ArUco field acquisition did not lock; falling back to legacy short perspective wait");
                }

                // Restore the operator's Quick Setup selection after the ArUco
                // field acquisition and wait for the camera to settle.
                ApplyCalibrationCameraParameters(selectedCalibrationParameters);
                // The settling wait takes at least 2 frames and at most
                // CalibrationSettlingMaxFrames, so the next frame reflects the restored
                // parameters.
                IEnumerator quickSetupRestoreSettling = WaitForCameraParameterSettling(search_img, string.Format("quick setup restore selected {0}", selectedCalibrationParameters), 2, CalibrationSettlingMaxFrames);
                while (quickSetupRestoreSettling.MoveNext()) yield return null;
                CalibrationCameraParameters requestedQuickSetupParameters = selectedCalibrationParameters;
                // The values read back after settling replace the requested ones. Both are kept in
                // the reason text, so any difference the camera introduced stays visible.
                selectedCalibrationParameters = GetAppliedCalibrationCameraParameters(requestedQuickSetupParameters);
                selectedCalibrationReason = string.Format("Quick Setup slider camera parameters; requested={0}; actual={1}", requestedQuickSetupParameters, selectedCalibrationParameters);
                UnityEngine.Debug.Log(string.Format("Quick Setup restored selected camera parameters after ArUco field acquisition: requested={0} actual={1}", requestedQuickSetupParameters, selectedCalibrationParameters));
                GaltedorLog.Essential(string.Format("Camera calibration winner: source=Quick Setup {0} focus={1} whiteBalance={2} validation=stored-settings", selectedCalibrationParameters, selectedFocus, selectedWhiteBalance));
            }
            else
            {
                // Tuning starts from the camera's current parameters. It reports success only
                // through projectedMarkerTuningSucceeded.
                IEnumerator projectedMarkerTuning = AutoTuneProjectedMarkerCameraParameters(6f, GetCurrentCalibrationCameraParameters(), showCalibrationPattern, additionalExposureNeighborMask);
                while (projectedMarkerTuning.MoveNext()) yield return null;
                // When no candidate passes validation, calibration stops here. Grabbing is resumed
                // and IsCalibrated is left false.
                if (!projectedMarkerTuningSucceeded)
                {
                    GaltedorLog.Essential("Camera calibration failed because no camera parameter candidate passed repeated validation");
                    IsCalibrated = false;
                    imageProvider.PauseGrabbing = false;
                    yield break;
                }
            }

            // The inner Current is forwarded, so wait instructions it yields reach Unity. The
            // finally disposes the inner iterator even if this coroutine is stopped
            // mid-acquisition.
            IEnumerator calibrationField = AcquireCalibrationField(search_img, showCalibrationPattern);
            try
            {
                while (calibrationField.MoveNext()) yield return calibrationField.Current;
            }
            finally
            {
                (calibrationField as IDisposable)?.Dispose();
            }

            // AcquireCalibrationField is the only step here that can set IsCalibrated. If it did
            // not, the error text is set for the operator and the run ends.
            if (!IsCalibrated)
            {
                CalibrationError = "Shooting area not detected. Check camera alignment and corner-marker visibility.";
                imageProvider.PauseGrabbing = false;
                yield break;
            }

            if (IsCalibrated)
            {
                // A supplied geometry routine takes priority over output correction. It handles
                // both refinement and validation, and it sets perspectiveControlSucceeded itself.
                if (calibrateGeometry != null)
                {
                    IEnumerator geometryAcquisitionAndValidation = TryRefineCalibrationGeometry(
                                                                        calibrateGeometry,
                                                                        search_img,
                                                                        showCalibrationPattern,
                                                                        showCalibrationImpactPositions);
                    try
                    {
                        while (geometryAcquisitionAndValidation.MoveNext()) yield return geometryAcquisitionAndValidation.Current;
                    }
                    finally
                    {
                        (geometryAcquisitionAndValidation as IDisposable)?.Dispose();
                    }
                }
                else if (SmartCamera.EnablePerspectiveOutputCorrection)
                {
                    // Filled by TryLoadPersistedPerspectiveOutputCorrection. It is used only when
                    // that call returns true.
                    PerspectiveOutputCorrectionModel restoredOutputCorrection;
                    // Quick Setup may restore the saved output correction on top of
                    // the newly detected ArUco transform; otherwise the correction
                    // is measured again and saved.
                    if (!tuneCameraParameters &&
                        TryLoadPersistedPerspectiveOutputCorrection(out restoredOutputCorrection))
                    {
                        // clone gives an independent copy, so the stored initial transform does
                        // not change if PerspectiveTransform is later modified or replaced.
                        initialPerspectiveTransform = PerspectiveTransform.clone();
                        correctedPerspectiveOutputModel = restoredOutputCorrection;
                        // The restored correction is layered on the transform just detected, not
                        // on a stored one.
                        useCorrectedPerspectiveTransform = true;
                        perspectiveControlSucceeded = true;
                        Debug.Log("Quick Setup restored the stored five-point output correction; the newly detected ArUco image transform remains unchanged");
                    }
                    else
                    {
                    // Full setup, or Quick Setup with nothing stored: the correction is measured
                    // again from the control points.
                    IEnumerator outputCorrection = RefinePerspectiveTransformWithControlPoints(
                                                        showCalibrationPattern,
                                                        showCalibrationImpactPositions);
                    while (outputCorrection.MoveNext())
                    {
                        yield return null;
                    }
                    // The correction is saved only if refinement produced one, so a failed
                    // measurement does not overwrite a stored correction.
                    if (HasPerspectiveOutputCorrection) SavePersistedPerspectiveOutputCorrection();
                    }
                }
                else
                {
                    // Output correction is disabled: keep the ArUco homography unchanged.
                    perspectiveControlSucceeded = true;
                    // With correction disabled, the plain homography is accepted as meeting
                    // targets, so no accuracy warning is raised.
                    Debug.Log("Perspective input/output correction is disabled because neither the public correction switch nor the protected refinement switch is active; keeping the ArUco homography unchanged");
                }

                // Store the operating white reference for later live output.
                IEnumerator whiteReference = CaptureCalibrationOperatingWhiteReference(search_img, showCalibrationPattern);
                while (whiteReference.MoveNext()) yield return null;

                // Leave the five-cross helper pattern visible and let it settle.
                showCalibrationPattern?.Invoke(ImageGenerator.CalibrationProjectionPattern.FiveCrosses);
                // Two frames give the projector time to show the five-cross pattern before the
                // settling read.
                for (int settlingFrame = 0;
                     settlingFrame < 2;
                     settlingFrame++)
                    yield return null;

                // Re-read after the pattern settling so the image used below
                // is a fully captured camera frame.
                IEnumerator cameraParameterReturn = WaitForCameraParameterSettling(search_img, "final calibration reference pattern", 2, CalibrationSettlingMaxFrames);
                while (cameraParameterReturn.MoveNext()) yield return null;
                // Camera index 0 is read only after settling. The frame is used for the preview
                // and the debug images.
                out_img = imageProvider.getImage(0);
                // An accuracy miss here is only a warning. IsCalibrated stays true and the preview
                // is still built.
                if (!perspectiveControlSucceeded)
                {
                    Debug.Log("Camera calibration warning: active geometry did not meet independent accuracy targets; see geometry selection and warning");
                }
            }

            if (IsCalibrated)
            {
                // Corner order is top-left, top-right, bottom-left, bottom-right. The preview
                // destinations below use the same order, so each source point is paired with the
                // matching destination.
                List<Point> worldSpaceCorners = new List<Point>();
                worldSpaceCorners.Add(new Point(0, 0));
                worldSpaceCorners.Add(new Point(screenWidth, 0));
                worldSpaceCorners.Add(new Point(0, screenHeight));
                worldSpaceCorners.Add(new Point(screenWidth, screenHeight));
                // The mapped corners are used below as source points in the camera frame. They are
                // also drawn on that frame in the debug images.
                cornersWorldSpace = transformPointsToWorldSpace(worldSpaceCorners);
                // The shooting-area mask is reset after the corners change.
                ResetShootingAreaMask();

                /* ------------------------------------------------------------------
                 * Build an image of the playfield that SmartCamera has just mapped:
                 * the camera frame is warped into a padded preview and its corners
                 * are marked.
                 * ------------------------------------------------------------------ */
                int previewWidth = screenWidth + CalibrationDynamicCannyMaximumLow;
                int previewHeight = screenHeight + CalibrationDynamicCannyMaximumLow;

                // Source-camera-to-padded-preview homography.
                MatOfPoint2f previewSourcePoints = new MatOfPoint2f();
                // getPerspectiveTransform needs exactly four source and four destination points,
                // in matching order.
                previewSourcePoints.fromList(cornersWorldSpace);
                // The destination corners sit 30 pixels inside each edge, so the warped playfield
                // is surrounded by a border in the preview.
                MatOfPoint2f previewDestinationPoints = new MatOfPoint2f(
                    new Point(30, 30),
                    new Point(previewWidth - 30, 30),
                    new Point(30, previewHeight - 30),
                    new Point(previewWidth - 30, previewHeight - 30));
                // Maps camera-frame coordinates of the four corners to preview coordinates.
                // warpPerspective applies it to the whole frame.
                Mat previewSourceToPreview = Imgproc.getPerspectiveTransform(
                    previewSourcePoints,
                    previewDestinationPoints);

                // The preview is a new Mat owned by this class. It is released at the start of the
                // next calibration run.
                CalibrationPreviewImage = new Mat();
                Imgproc.warpPerspective(
                    out_img,
                    CalibrationPreviewImage,
                    previewSourceToPreview,
                    new Size(previewWidth, previewHeight));

                // Four green markers are drawn at positions derived from
                // CalibrationReferenceUsableCoverage and CalibrationDynamicCannyMinimumHigh, with
                // opposite corners measured from the far edges.
                Imgproc.drawMarker(CalibrationPreviewImage, new Point(CalibrationReferenceUsableCoverage, CalibrationReferenceUsableCoverage), new Scalar(0, 255, 0));
                Imgproc.drawMarker(CalibrationPreviewImage, new Point(previewWidth - CalibrationDynamicCannyMinimumHigh, CalibrationReferenceUsableCoverage), new Scalar(0, 255, 0));
                Imgproc.drawMarker(CalibrationPreviewImage, new Point(CalibrationReferenceUsableCoverage, previewHeight - CalibrationDynamicCannyMinimumHigh), new Scalar(0, 255, 0));
                Imgproc.drawMarker(CalibrationPreviewImage, new Point(previewWidth - CalibrationDynamicCannyMinimumHigh, previewHeight - CalibrationDynamicCannyMinimumHigh), new Scalar(0, 255, 0));
            }

            if (WriteDebugImages)
            {
                // Saved before any markers are drawn. The magenta markers below are drawn onto
                // out_img itself, so later saves include them.
                SaveImage ("calibration_07_end", appendImpactCounter:false, image:out_img);

                if (IsCalibrated)
                {
                    // The corners are drawn on the unwarped frame to show where the playfield
                    // corners fall in the camera image.
                    foreach (var corner in cornersWorldSpace)
                    {
                        Imgproc.drawMarker(out_img, corner, new Scalar(255, 0, 255));
                    }
                    SaveImage("calibration_08_result", appendImpactCounter:false, image:out_img);

                    // The matrix and camera parameters are written out only when debug images are
                    // enabled and calibration succeeded.
                    SaveFinalCalibrationDebugImages(out_img);
                    savePerspectiveMatrix();
                    saveCameraParameters();

                }
            }

            // Normal completion resumes grabbing. The finally below repeats this for every other
            // exit path.
            imageProvider.PauseGrabbing = false;
            }
            finally
            {
                imageProvider.PauseGrabbing = false;
            }
        }
    }

    /// <summary>Calibrate refined geometry and re-acquire the calibration field with it.</summary>
    public IEnumerator RefineCalibrationGeometry(Func<IEnumerator> calibrateGeometry,
                                                 Mat frameGray,
                                                 Action<ImageGenerator.CalibrationProjectionPattern> showPattern)
    {
        // Cleared first so that an early return leaves targets unmet.
        perspectiveControlSucceeded = false;
        // The caller-supplied routine computes the geometry. Its Current values are forwarded and
        // it is disposed even if stopped early.
        IEnumerator baseCalibration = calibrateGeometry();
        try
        {
            while (baseCalibration.MoveNext()) yield return baseCalibration.Current;
        }
        finally
        {
            (baseCalibration as IDisposable)?.Dispose();
        }

        // Without valid intrinsic geometry there is nothing to re-acquire the field with. The
        // error is set and the existing calibration is left untouched.
        if (!HasIntrinsicGeometry)
        {
            CalibrationError = "Refined camera geometry is invalid.";
            yield break;
        }

        // The calibration flag, corners and mask are cleared before re-acquisition. IsCalibrated
        // then reports only whether acquisition succeeded with the new geometry.
        IsCalibrated = false;
        cornersWorldSpace = new List<Point>();
        ResetShootingAreaMask();

        IEnumerator refinedCalibration = AcquireCalibrationField(frameGray, showPattern);
        try
        {
            while (refinedCalibration.MoveNext()) yield return refinedCalibration.Current;
        }
        finally
        {
            (refinedCalibration as IDisposable)?.Dispose();
        }
        // When re-acquisition fails, IsCalibrated stays false. The calling routine reads the error
        // text as the base failure.
        if (!IsCalibrated)
        {
            CalibrationError = "Shooting area not detected. Check camera alignment and corner-marker visibility.";
            yield break;
        }

        // The refined geometry replaces the earlier output correction.
        ClearPerspectiveOutputCorrection();
    }

    /// <summary>
    /// Calibrate refined geometry, validate it and the base geometry
    /// independently, and keep the preferred one. If this does not complete,
    /// the base geometry is restored.
    /// </summary>
    public IEnumerator TryRefineCalibrationGeometry(
        Func<IEnumerator> calibrateGeometry,
        Mat frameGray,
        Action<ImageGenerator.CalibrationProjectionPattern> showPattern,
        Action<List<Vector2>> showOutput)
    {
        // Snapshot taken before refinement, so the base geometry can be restored or validated
        // later. The using block disposes it on every exit.
        using (CalibrationGeometryState baseState = new CalibrationGeometryState(this))
        {
            // Stays null unless refinement produced a usable result. The validation loop then
            // skips it.
            CalibrationGeometryState refinedState = null;
            GeometryValidationResult baseResult = new GeometryValidationResult("base");
            GeometryValidationResult refinedResult = new GeometryValidationResult("refined");
            // Set only at the end of the try. The finally uses it to tell whether the routine ran
            // to completion.
            bool completed = false;
            string baseFailure = "";
            string failurePrefix;
            try
            {
                // The same hand-stepping pattern as in setup is used, so a throwing step can be
                // caught while Current is still forwarded to Unity.
                IEnumerator baseCalibration = RefineCalibrationGeometry(calibrateGeometry, frameGray, showPattern);
                try
                {
                    while (true)
                    {
                        bool hasNext;
                        object current;
                        try
                        {
                            hasNext = baseCalibration.MoveNext();
                            current = hasNext ? baseCalibration.Current : null;
                        }
                        catch (Exception e)
                        {
                            // An exception during refinement becomes an error text, not a crash.
                            // It is then handled like any other refinement failure.
                            CalibrationError = "Geometry refinement could not finish. See the log for details.";
                            Debug.LogException(e);
                            break;
                        }
                        if (!hasNext) break;
                        yield return current;
                    }
                }
                finally
                {
                    try
                    {
                        (baseCalibration as IDisposable)?.Dispose();
                    }
                    catch (Exception e)
                    {
                        CalibrationError = "Geometry refinement could not finish. See the log for details.";
                        Debug.LogException(e);
                    }
                }
                // Captures whatever error refinement left, including one set by the catch blocks
                // above. Validation and selection later overwrite CalibrationError.
                baseFailure = CalibrationError;

                // A refined snapshot is taken only if refinement fully succeeded: calibrated, with
                // intrinsic geometry, and no error text.
                if (IsCalibrated && HasIntrinsicGeometry && string.IsNullOrEmpty(baseFailure)) refinedState = new CalibrationGeometryState(this);

                // Refined geometry is validated first, then base. Each is applied before its
                // validation, so the measurements use that geometry.
                GeometryValidationResult[] results = { refinedResult, baseResult };
                for (int geometryIndex = 0; geometryIndex < results.Length; geometryIndex++)
                {
                    GeometryValidationResult result = results[geometryIndex];
                    CalibrationGeometryState state = (result == refinedResult) ? refinedState : baseState;
                    // A missing refined state is skipped, leaving its result unfilled for the
                    // comparison.
                    if (state == null) continue;
                    state.Apply(this);
                    IEnumerator validation = VerifyIndependentGeometry(showPattern, showOutput, result);
                    try
                    {
                        while (true)
                        {
                            bool hasNext;
                            object current;
                            try
                            {
                                hasNext = validation.MoveNext();
                                current = hasNext ? validation.Current : null;
                            }
                            catch (Exception e)
                            {
                                // A throwing validation records the exception message on that
                                // result and ends its validation. The other geometry is still
                                // validated.
                                result.Failure = e.Message;
                                Debug.LogException(e);
                                break;
                            }
                            if (!hasNext) break;
                            yield return current;
                        }
                    }
                    finally
                    {
                        (validation as IDisposable)?.Dispose();
                    }
                }

                // Targets scale with screen height against 1080 and never drop below 1. For
                // example, 2160 gives 2.0 and 720 gives 1.0.
                double heightScale = Math.Max(1.0, screenHeight / 1080.0);
                // PreferRefinedGeometry decides between the two results. It also returns the
                // explanation text used in the warning and the logs.
                bool useRefined = PreferRefinedGeometry(baseResult, refinedResult, heightScale, out failurePrefix);
                GeometryValidationResult selected = useRefined ? refinedResult : baseResult;
                (useRefined ? refinedState : baseState).Apply(this);
                perspectiveControlSucceeded = selected.MeetsTargets(heightScale);
                // The selected geometry is usable, so the error is cleared. Any accuracy shortfall
                // or refinement failure is reported as a warning.
                CalibrationError = "";
                CalibrationWarning = perspectiveControlSucceeded ? "" :
                    selected.Name + " geometry accuracy warning: " + selected.Describe() + ". " + failurePrefix;
                if (!string.IsNullOrEmpty(baseFailure))
                    CalibrationWarning = (baseFailure + " Using base geometry. " + CalibrationWarning).Trim();
                CalibrationGeometrySummary = selected.DescribeForConfirmation(useRefined, heightScale);
                if (!string.IsNullOrEmpty(baseFailure)) CalibrationGeometrySummary += "\nRefinement unavailable. Basic geometry is being used.";
                if (!string.IsNullOrEmpty(CalibrationWarning)) Debug.LogWarning(CalibrationWarning);
                GaltedorLog.Essential(string.Format("Geometry comparison including Unity output: base {0}; refined {1}; selected={2}; targetsMet={3}; reason={4}", baseResult.Describe(), refinedResult.Describe(), selected.Name, perspectiveControlSucceeded, failurePrefix));

                // Refined geometry is saved only when it was chosen and meets targets. A failed
                // save is logged and the geometry stays active.
                if (useRefined && perspectiveControlSucceeded)
                {
                    try
                    {
                        SaveIntrinsicGeometry();
                    }
                    catch (Exception e)
                    {
                        Debug.LogWarning("Verified ArUco geometry could not be saved; current geometry remains active: " + e.Message);
                    }
                }
                GaltedorLog.Essential(string.Format("Camera geometry mode: {0}; independentlyMeasured={1}; accuracyTargetsMet={2}; {3}", selected.Name, selected.Complete, perspectiveControlSucceeded, failurePrefix));
                // Reached only when every step above finished without an exception escaping and
                // without the coroutine being stopped.
                completed = true;
            }
            finally
            {
                // If interrupted, the base geometry is restored and targets are reported unmet.
                // The refined snapshot is disposed in every case.
                if (!completed)
                {
                    baseState.Apply(this);
                    perspectiveControlSucceeded = false;
                }
                refinedState?.Dispose();
            }
        }
    }
}
