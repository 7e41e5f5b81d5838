/*
 * Connects the host's plugin callbacks to a configuration manager and a speech manager. Loaded
 * creates both, Setting shows the options window, Speech passes each phrase along with the current
 * settings, and Closed saves them. Loaded must run first, because every other callback uses the
 * fields it sets.
 */
using Yukarinette.Distribution.Plugin.Core;

namespace Yukarinette.Distribution.Plugin
{
    public class AI_SARARA_Plugin : IYukarinetteInterface
    {
        private ConfigManager mConfigManager;

        private VoiceroidManager mVoiceroidManager;

        /// <summary>
        /// The manager splits this name at "/" into engine and library names, so the name must keep
        /// that form.
        /// </summary>
        public override string Name => "CeVIOAI/さとうささら";

        public override string GUID => "8E08ED08-500C-432B-B5F1-D6ADF04DCF0F";

        public override void Loaded()
        {
            YukarinetteLogger.Instance.Debug("start.");

            mConfigManager = new ConfigManager("AI_Sarara_Plugin.dll.config");
            mConfigManager.Load(Name);

            mVoiceroidManager = new AI_SARARA_Manager(Name);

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
        /// Stopping recognition does nothing beyond logging.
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
