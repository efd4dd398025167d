/*
 * Switches a Google map between a dark JSON style and its default look. SetDarkMode parses the
 * five-rule style on every call, and Reset clears the style by assigning null.
 */
using Maui.GoogleMaps;

namespace SolsaTo.Helpers
{
    public static class MapStyleHelper
    {
        const string DarkStyle = @"[
  { ""elementType"": ""geometry"", ""stylers"": [ { ""color"": ""#242f3e"" } ] },
  { ""elementType"": ""labels.text.fill"", ""stylers"": [ { ""color"": ""#746855"" } ] },
  { ""elementType"": ""labels.text.stroke"", ""stylers"": [ { ""color"": ""#242f3e"" } ] },
  { ""featureType"": ""road"", ""elementType"": ""geometry"", ""stylers"": [ { ""color"": ""#38414e"" } ] },
  { ""featureType"": ""water"", ""elementType"": ""geometry"", ""stylers"": [ { ""color"": ""#17263c"" } ] }
]";

        public static void SetDarkMode(Maui.GoogleMaps.Map map)
        {
            map.MapStyle = MapStyle.FromJson(DarkStyle);
        }

        public static void Reset(Maui.GoogleMaps.Map map)
        {
            map.MapStyle = null;
        }
    }
}
