/*
 * Keeps a white cover over a Vuplex canvas web view until a page finishes loading, and swaps the
 * connecting text for a retry dialog when loading fails. It subscribes to the web view's load
 * progress at once, or from the prefab's Initialized event if the web view does not exist yet.
 * Retry reloads the page and Exit quits the application.
 */
using UnityEngine;
using Vuplex.WebView;

public class InitialConnectionWatcher : MonoBehaviour
{
    private IWebView webView;
    private bool isFailed;

    public void Awake()
    {
        CanvasWebViewPrefab webViewPrefab = UnityEngine.Object.FindObjectOfType<CanvasWebViewPrefab>();

        // FindObjectOfType returns the first active prefab in the scene, so the watcher expects
        // exactly one web view.
        if (webViewPrefab.WebView == null)
            webViewPrefab.Initialized += this.onWebViewPrefabInitialized;
        else
        {
            this.webView = webViewPrefab.WebView;
            this.webView.LoadProgressChanged += this.onLoadProgressChanged;
        }
    }

    private void onWebViewPrefabInitialized(object sender, System.EventArgs eventArgs)
    {
        CanvasWebViewPrefab webViewPrefab = UnityEngine.Object.FindObjectOfType<CanvasWebViewPrefab>();

        this.webView = webViewPrefab.WebView;
        this.webView.LoadProgressChanged += this.onLoadProgressChanged;
    }

    private void onLoadProgressChanged(object sender, ProgressChangedEventArgs args)
    {
        Debug.Log("progress changed: " + args.Type + " isFailed: " + this.isFailed);
        // After a failure, a Finished event does not remove the cover until OnRetryLoad clears the
        // flag.
        if (args.Type == ProgressChangeType.Finished && !this.isFailed)
        {
            this.transform.Find("WhiteBackground").gameObject.SetActive(false);
        }
        else if (args.Type == ProgressChangeType.Failed)
        {
            this.isFailed = true;
            this.transform.Find("WhiteBackground/TextConnecting").gameObject.SetActive(false);
            this.transform.Find("WhiteBackground/ErrorRetryDialog").gameObject.SetActive(true);
        }
    }

    public void OnRetryLoad()
    {
        this.transform.Find("WhiteBackground/TextConnecting").gameObject.SetActive(true);
        this.transform.Find("WhiteBackground/ErrorRetryDialog").gameObject.SetActive(false);
        this.isFailed = false;
        // webView is set only once the prefab has initialized, so a retry needs that to have
        // happened.
        this.webView.Reload();
    }

    public void OnExit()
    {
        Application.Quit();
    }
}
