using System;
using Newtonsoft.Json.Linq;

public static class SettingsBus
{
    public static event Action<JToken> Changed;

    // Most recently published settings block; late subscribers can read this immediately.
    public static JToken Last { get; private set; }

    public static void Publish(JToken settings)
    {
        // Null is ignored. Last keeps its previous value and no event fires.
        if (settings == null) return;
        Last = settings;
        Changed?.Invoke(settings);
    }
}
