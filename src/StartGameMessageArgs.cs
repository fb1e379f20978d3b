using System.Collections.Generic;

namespace Bodyfly
{
    /// <summary>
    /// The browser's start-game message. Field names are the message's JSON keys. The parameter
    /// dictionaries are never null, so a sender can fill them straight after construction.
    /// </summary>
    public class StartGameMessageArgs
    {
        public bool isVersusGame;
        public bool isSpecialMode;
        public bool showCountdown;
        public string playerName;
        public string playerNameTwo;
        public string gameControllerResource;
        public string gameName;
        public string categoryName;
        public string parametersName;
        public Dictionary<string, float> floatParameters = new Dictionary<string, float>();
        public Dictionary<string, int> intParameters = new Dictionary<string, int>();
        public Dictionary<string, string> stringParameters = new Dictionary<string, string>();
        public Dictionary<string, List<string>> stringListParameters = new Dictionary<string, List<string>>();

        public float GetFloatOrDefault(string key, float def)
        {
            return floatParameters != null && floatParameters.TryGetValue(key, out float value) ? value : def;
        }

        public int GetIntOrDefault(string key, int def)
        {
            return intParameters != null && intParameters.TryGetValue(key, out int value) ? value : def;
        }

        public string GetStringOrDefault(string key, string def)
        {
            return stringParameters != null && stringParameters.TryGetValue(key, out string value) ? value : def;
        }
    }
}
