using PitModeler.Properties;

namespace PitModeler
{
    /// <summary>
    /// The layers the pit tools draw on, from the saved settings. A saved layer missing from the
    /// drawing falls back to layer "0".
    /// </summary>
    public static class GlobalSettings
    {
        public static string RampLayer => Utils.GetOrCreateLayer(Settings.Default.RampLayer, "0");

        public static string FaceLayer => Utils.GetOrCreateLayer(Settings.Default.FaceLayer, "0");

        public static string BermLayer => Utils.GetOrCreateLayer(Settings.Default.BermLayer, "0");
    }
}
