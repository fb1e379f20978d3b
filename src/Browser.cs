using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Vuplex.WebView;

/// <summary>
/// A game that runs in a web page of its own (the CanvasWebViewPrefab under it). Impacts are
/// posted to the page as {"type": "impact", "x", "y"}; the page answers each with
/// {"type": "browserGameScore", "score"}. The game takes impacts once its page has loaded.
/// </summary>
public class Browser : GameController
{
    private IWebView page;
    private float impactInputLockDuration;

    public bool IsReadyForImpacts { get; private set; }

    public override void OnGameStart(StartGameMessageArgs gameArgs)
    {
        base.OnGameStart(gameArgs);
        // Seconds the impact input stays locked after a hit while the page plays its answer.
        impactInputLockDuration = gameArgs.GetFloatOrDefault("impactInputLockDuration", 0f);
        CanvasWebViewPrefab webViewPrefab = GetComponentInChildren<CanvasWebViewPrefab>();
        if (webViewPrefab.WebView == null)
            webViewPrefab.Initialized += (sender, args) => attach(webViewPrefab.WebView);
        else
            attach(webViewPrefab.WebView);
    }

    public float GetImpactInputLockDuration()
    {
        return impactInputLockDuration;
    }

    public override void OnArrowImpact(Vector2 hitPositionScreen)
    {
        base.OnArrowImpact(hitPositionScreen);
        page.PostMessage(JsonConvert.SerializeObject(new Dictionary<string, object> { { "type", "impact" }, { "x", hitPositionScreen.x }, { "y", hitPositionScreen.y } }));
    }

    private void attach(IWebView webView)
    {
        page = webView;
        page.LoadProgressChanged += (sender, args) => IsReadyForImpacts = args.Type == ProgressChangeType.Finished;
        page.MessageEmitted += onPageMessage;
    }

    private void onPageMessage(object sender, EventArgs<string> eventArgs)
    {
        JObject message;
        try
        {
            message = JObject.Parse(eventArgs.Value);
        }
        catch (JsonException)
        {
            return;
        }
        if ((string)message["type"] != "browserGameScore" || gameFinished) return;
        AddScore((int)message["score"]);
        if (!HasMoreShots) FinishGame();
    }

    public override void OnGameCancelled()
    {
        base.OnGameCancelled();
        if (page != null) page.MessageEmitted -= onPageMessage;
    }
}
