/*
 * Holds a run mode, a keyword and a style name as properties, plus public float fields for pitch,
 * accent, speed, volume and quality.
 */
namespace Yukarinette.Distribution.Plugin.Core
{
    public class CSVDataList
    {
        public int RunMode { get; set; }
        public string Keyword { get; set; }
        public string StyleMode { get; set; }
        public float Pitch;
        public float Accent;
        public float Speed;
        public float Volume;
        public float Quality;
    }
}
