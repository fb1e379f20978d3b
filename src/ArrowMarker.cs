/*
 * A UI marker with two end states, chosen in Start from settings made beforehand. By default it
 * fades the "Background" child's image from transparent to white after a delay. If configured as a
 * control ring, it hides its children and shows a ring image drawn from a generated texture, which
 * is shared by every marker. Both paths end by invoking the completion callback: at once for the
 * ring, on tween completion for the fade. The camera impact point is stored apart and is only
 * reported as set after SetCameraImpactPoint.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using System;

/// <summary>
/// Unity serializes the three public fields, so this pair of locations and millisecond count can
/// appear in the inspector or serialized data.
/// </summary>
[Serializable]
public struct ArrowHitInfo
{
    public int loc_x;
    public int loc_y;
    public int milliseconds;

    public ArrowHitInfo(int locX, int locY, int millis)
    {
        loc_x = locX;
        loc_y = locY;
        milliseconds = millis;
    }
}

public class ArrowMarker : MonoBehaviour
{
    private const int ControlRingTextureSize = 64;
    private const float MarkerFadeDelaySeconds = 2f;
    private const float MarkerFadeDurationSeconds = 3f;
    private static Sprite _controlRingSprite;
    private Image _img;
    private Tween _tween;
    private Action _onAnimationCompleted;
    private bool _isInstantControlRing;
    private Color _controlRingColor;
    private float _controlRingDiameter;
    private bool _hasCameraImpactPoint;
    private Vector2 _cameraImpactPoint;

    public void SetAnimationCompletedCallback(Action callback)
    {
        _onAnimationCompleted = callback;
    }

    public void SetCameraImpactPoint(Vector2 cameraImpactPoint)
    {
        _cameraImpactPoint = cameraImpactPoint;
        _hasCameraImpactPoint = true;
    }

    /// <summary>
    /// The out value is the zero vector when no point was ever set; only the return value says
    /// whether it is meaningful.
    /// </summary>
    public bool TryGetCameraImpactPoint(out Vector2 cameraImpactPoint)
    {
        cameraImpactPoint = _cameraImpactPoint;
        return _hasCameraImpactPoint;
    }

    /// <summary>
    /// Start reads these fields once, so this must be called before Start runs for it to take
    /// effect.
    /// </summary>
    public void ConfigureAsInstantControlRing(Color color, float diameter)
    {
        _isInstantControlRing = true;
        _controlRingColor = color;
        _controlRingDiameter = diameter;
    }

    void Start()
    {
        if (_isInstantControlRing)
        {
            CreateInstantControlRing();
            // The callback fires synchronously within Start, with no fade.
            _onAnimationCompleted?.Invoke();
            return;
        }

        Transform backgroundTransform = transform.Find("Background");
        // If the child or its Image is missing, no tween is made and the completion callback never
        // fires.
        if (backgroundTransform == null) { return; }
        
        _img = backgroundTransform.GetComponent<Image>();
        if (_img == null) { return; }

        _img.color = new Color(0, 0, 0, 0);

        // Killing a leftover tween keeps two fades from both completing and invoking the callback
        // twice.
        if (_tween != null) { _tween.Kill(); }
        // With a 2 second delay and a 3 second linear fade, the callback runs about 5 seconds
        // after Start. KillOnDisable stops the tween, and so the callback, if the image object is
        // disabled first.
        _tween = _img.DOColor(Color.white, MarkerFadeDurationSeconds)
                .SetEase(Ease.Linear)
                .SetDelay(MarkerFadeDelaySeconds)
                .SetLink(_img.gameObject, LinkBehaviour.KillOnDisable)
                .OnComplete(() => {
                    _onAnimationCompleted?.Invoke(); // Fire the event!
                });
    }

    private void CreateInstantControlRing()
    {
        Transform markerTransform = transform.Find("Marker");
        if (markerTransform != null)
        {
            markerTransform.gameObject.SetActive(false);
        }

        Transform backgroundTransform = transform.Find("Background");
        if (backgroundTransform != null)
        {
            backgroundTransform.gameObject.SetActive(false);
        }

        // Copying the layer lets the ring be culled and rendered like the marker it replaces.
        var ringObject = new GameObject(
            "OutputControlRing",
            typeof(RectTransform),
            typeof(CanvasRenderer),
            typeof(Image)
        )
        {
            layer = gameObject.layer
        };

        var ringRectTransform = ringObject.GetComponent<RectTransform>();
        // Passing false keeps the local values set below, so the ring is centered on this
        // transform.
        ringRectTransform.SetParent(transform, false);
        ringRectTransform.anchorMin = new Vector2(0.5f, 0.5f);
        ringRectTransform.anchorMax = new Vector2(0.5f, 0.5f);
        ringRectTransform.pivot = new Vector2(0.5f, 0.5f);
        ringRectTransform.anchoredPosition = Vector2.zero;
        ringRectTransform.sizeDelta = new Vector2(_controlRingDiameter, _controlRingDiameter);

        var ringImage = ringObject.GetComponent<Image>();
        ringImage.sprite = GetControlRingSprite();
        ringImage.color = _controlRingColor;
        ringImage.raycastTarget = false;
    }

    private static Sprite GetControlRingSprite()
    {
        // The sprite is static, so every marker reuses one texture after the first call.
        if (_controlRingSprite != null) { return _controlRingSprite; }

        var texture = new Texture2D(ControlRingTextureSize, ControlRingTextureSize, TextureFormat.RGBA32, false);
        texture.name = "CalibrationOutputControlRing";
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Bilinear;

        var pixels = new Color32[ControlRingTextureSize * ControlRingTextureSize];
        // For 64 pixels the center is 31.5, which lies between pixel centers and keeps the ring
        // symmetric.
        float center = (ControlRingTextureSize - 1f) / 2f;
        float innerRadius = 20f;
        float outerRadius = 29f;
        float innerRadiusSquared = innerRadius * innerRadius;
        float outerRadiusSquared = outerRadius * outerRadius;

        for (int y = 0; y < ControlRingTextureSize; y++)
        {
            for (int x = 0; x < ControlRingTextureSize; x++)
            {
                float dx = x - center;
                float dy = y - center;
                float distanceSquared = (dx * dx) + (dy * dy);
                // Example: pixel (31, 5) gives 0.25 + 702.25 = 702.5, which lies between 400 and
                // 841, so it is opaque; pixel (31, 0) gives 992.5, so it is transparent.
                bool isRing = distanceSquared >= innerRadiusSquared && distanceSquared <= outerRadiusSquared;

                // Pixels are white so the Image color alone sets the ring's tint.
                pixels[(y * ControlRingTextureSize) + x] = isRing
                    ? new Color32(255, 255, 255, 255)
                    : new Color32(255, 255, 255, 0);
            }
        }

        texture.SetPixels32(pixels);
        // No mipmaps are generated, and the CPU copy of the pixels is released, so the texture can
        // no longer be read or changed.
        texture.Apply(false, true);

        _controlRingSprite = Sprite.Create(
            texture,
            new Rect(0f, 0f, ControlRingTextureSize, ControlRingTextureSize),
            new Vector2(0.5f, 0.5f),
            ControlRingTextureSize
        );
        _controlRingSprite.name = "CalibrationOutputControlRing";
        return _controlRingSprite;
    }

    void OnDisable()
    {
        // Clean up when the object is disabled or destroyed
        if (_tween != null) { _tween.Kill(); }
        _tween = null;
        // Dropping the callback keeps a later tween completion or re-enable from invoking it.
        _onAnimationCompleted = null; // Prevent memory leaks
    }

    void OnDestroy()
    {
        if (_tween != null) { _tween.Kill(); }
        _tween = null;
        _onAnimationCompleted = null;
    }
}
