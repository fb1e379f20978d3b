/*
 * Each frame takes a Mat from the assigned image provider, swaps its red and blue channels,
 * optionally turns it 180 degrees, and copies it into a Texture2D shown by the RawImage on this
 * object. Update does nothing until SetImageProvider supplies a provider.
 */
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.UnityUtils;
using UnityEngine;
using UnityEngine.UI;


using OpenCVForUnity.ImgprocModule;

public class CameraTexture : MonoBehaviour {
    private Texture2D texture;

    public IImageProvider imageProvider;

    private ArrowDetectionController controller;

    public bool FlipImage = false;
    private Mat cvImage = new Mat();

    public void Start()
    {
        controller = GetComponentInParent<ArrowDetectionController>();
    }

    public void SetImageProvider(IImageProvider imageProvider)
    {
        this.imageProvider = imageProvider;
    }

    public void ClearImageProvider()
    {
        imageProvider = null;

        cvImage = new Mat();
    }
    public void Update()
    {
        if (imageProvider == null)
        {
            return;
        }

        cvImage = imageProvider.getImage(0);




        // The texture is rebuilt whenever the frame size changes so that the copy always targets
        // matching dimensions. The old texture is destroyed first because Unity textures are not
        // freed automatically.
        if (this.texture == null || texture.width != cvImage.width() || texture.height != cvImage.height())
        {
            if(this.texture!=null) Destroy(this.texture);

            this.texture = new Texture2D(cvImage.width(), cvImage.height(), TextureFormat.RGB24, false);
            GetComponent<RawImage>().texture = texture;
        }

        // convert color to rgb
        Imgproc.cvtColor(cvImage, cvImage, Imgproc.COLOR_RGB2BGR);
        if (FlipImage)
        {
            // Flip code -1 mirrors both axes, which is a 180 degree rotation.
            Core.flip(cvImage, cvImage, -1);
        }

        Utils.fastMatToTexture2D(cvImage, texture);

    }


    private void OnDestroy()
    {
        imageProvider = null;

        if (this.texture != null)
        {
            Destroy(this.texture);
            texture = null;
        }
    }
}
