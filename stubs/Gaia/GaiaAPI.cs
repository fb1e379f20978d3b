// Stand-in for the Gaia asset's scripting API (Gaia.GaiaAPI): the weather and the time of day.
// Nothing is rendered; the state is kept and logged.
using UnityEngine;

namespace Gaia
{
    public static class GaiaAPI
    {
        private static bool weatherEnabled;
        private static bool raining;
        private static bool snowing;
        private static int timeOfDayHour = 12;

        public static void SetWeatherEnabled(bool enabled) => Set(ref weatherEnabled, enabled);

        public static void StartWeatherRain() => Set(ref raining, true);

        public static void StopWeatherRain() => Set(ref raining, false);

        public static void StartWeatherSnow() => Set(ref snowing, true);

        public static void StopWeatherSnow() => Set(ref snowing, false);

        public static void SetTimeOfDayHour(int hour)
        {
            timeOfDayHour = hour;
            Debug.Log($"Gaia: time of day {timeOfDayHour}:00");
        }

        public static int GetTimeOfDayHour() => timeOfDayHour;

        private static void Set(ref bool state, bool value)
        {
            state = value;
            Debug.Log($"Gaia: weather {(weatherEnabled ? "on" : "off")}, rain {raining}, snow {snowing}");
        }
    }
}
