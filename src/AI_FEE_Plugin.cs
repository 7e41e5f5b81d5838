/*
 * Connects the host's plugin callbacks to AI_FEE_Manager: Loaded creates the settings store and
 * the manager under the plugin's Name, and the later callbacks forward to them. Loaded must run
 * before the other callbacks, because they use the fields it sets.
 */
using Yukarinette.Distribution.Plugin.Core;

namespace Yukarinette.Distribution.Plugin
{
    public class AI_FEE_Plugin: IYukarinetteInterface
    {
        ConfigManager mConfigManager;
        VoiceroidManager mVoiceroidManager;

        public override string Name
        {
            // This string is both the settings key and the manager's name, which the manager
            // splits on '/' into engine and library names.
            get { return "CeVIOAI/フィーちゃん"; }
        }

        public override string GUID
        {
            get { return "CDDB595D-A6C8-4B15-9149-8F0D6497865E"; }
        }

        public override void Loaded()
        {
            YukarinetteLogger.Instance.Debug("start.");
            // Settings are loaded under Name before the manager is built.
            mConfigManager = new ConfigManager("AI_Fee_Plugin.dll.config"); 
            mConfigManager.Load(Name);

            mVoiceroidManager = new AI_FEE_Manager(Name);
            YukarinetteLogger.Instance.Debug("end.");
        }

        public override void Closed()
        {
            YukarinetteLogger.Instance.Debug("start.");
            mConfigManager.Save(Name);
            YukarinetteLogger.Instance.Debug("end.");
        }

        public override void Setting()
        {
            YukarinetteLogger.Instance.Debug("start.");
            OptionWindow.Show(mConfigManager, Name, Name);
            YukarinetteLogger.Instance.Debug("end.");
        }

        public override void SpeechRecognitionStart()
        {
            YukarinetteLogger.Instance.Debug("start.");
            mVoiceroidManager.Create();
            YukarinetteLogger.Instance.Debug("end.");
        }

        /// <summary>
        /// This only logs; no manager call is made, so a player that is already running is left
        /// alone.
        /// </summary>
        public override void SpeechRecognitionStop()
        {
            YukarinetteLogger.Instance.Debug("start.");
            YukarinetteLogger.Instance.Debug("end.");
        }

        public override void Speech(string text)
        {
            YukarinetteLogger.Instance.Debug("start.");
            mVoiceroidManager.Speech(text, mConfigManager.Data);
            YukarinetteLogger.Instance.Debug("end.");
        }
    }
}
