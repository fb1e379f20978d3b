using TMPro;
using UnityEngine;

public class FpsDisplay : MonoBehaviour
{
    private int cnt;

    // Update is called once per frame
    void Update()
    {
        // Refreshes the text every 30 frames.
        if (++this.cnt >= 30) // update every X frames
        {
            // smoothDeltaTime is averaged, so 0.02 s shows 50 FPS.
            int fps = (int)(1f / Time.smoothDeltaTime);
            this.GetComponent<TextMeshProUGUI>().SetText($"{fps} FPS");
            this.cnt = 0;
        }
    }
}
