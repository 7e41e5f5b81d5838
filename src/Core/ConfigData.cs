/*
 * Holds the plugin settings that CS_SARARA_Manager reads on each utterance: the rule and
 * dictionary CSV paths, the default style, five voice values and the text options.
 */
namespace Yukarinette.Distribution.Plugin.Core
{
    public class ConfigData
    {
        public string VoiceroidPath
        {
            get;
            set;
        }

        public bool AutoExit
        {
            get;
            set;
        }

        public string VoiceStyle
        {
            get;
            set;
        }

        public string CSVFile
        {
            get;
            set;
        }

        public string DicFile
        {
            get;
            set;
        }

        public string SoundCard
        {
            get;
            set;
        }

        public float Pitch
        {
            get;
            set;
        }

        public float Speed
        {
            get;
            set;
        }

        public float Accent
        {
            get;
            set;
        }

        public float Volume
        {
            get;
            set;
        }

        public bool FixEnglish
        {
            get;
            set;
        }
        public string FixLastword
        {
            get;
            set;
        }

        public float Quality
        {
            get;
            set;
        }
        public bool DebugMode
        {
            get;
            set;
        }

        /// <summary>
        /// DicFile and SoundCard are left null, and a null DicFile makes the manager's dictionary
        /// check throw and log an error. After the manager's mapping, Pitch 1 and Quality 0 both
        /// reach the engine as 0.
        /// </summary>
        public ConfigData()
        {
            VoiceroidPath = "";
            AutoExit      = false;
            VoiceStyle    = "";
            FixEnglish    = false;
            FixLastword   = "";
            CSVFile       = "";
            Pitch         = 1F;
            Speed         = 1F;
            Accent        = 1F;
            Volume        = 1F;
            Quality       = 0F;
            DebugMode     = false;
        }
    }
}
