/*
 * Plugin entry point driven by the host through its lifecycle. Loaded builds the settings store
 * and the voice manager that every later call uses, so it has to run first. Closed saves the
 * settings, Setting opens the options window, recognition start prepares the manager, and Speech
 * forwards recognized text together with the current settings.
 */
using Yukarinette.Distribution.Plugin.Core;

namespace Yukarinette.Distribution.Plugin
{
    /// <summary>
    /// CeVIOAI
    /// プラグイン エントリークラス
    /// </summary>
    public class AI_MAKI_JP_Plugin : IYukarinetteInterface
    {
        /// <summary>
        /// プラグイン表示名
        /// </summary>
        public override string Name { get { return "CeVIOAI/弦巻マキ (日)"; } }
        /// <summary>
        /// プログイン 識別子
        /// </summary>
        public override string GUID { get { return "738DC3A1-6D7D-4950-B682-4028E4435B40"; } }
        

        private ConfigManager mConfigManager;
        private VoiceroidManager mVoiceroidManager;


        public override void Loaded()
        {
            YukarinetteLogger.Instance.Debug("start.");

            // Settings are kept per plugin Name in this config file, and they are loaded before
            // the manager is created.
            mConfigManager = new ConfigManager("AI_Maki_JP_Plugin.dll.config");
            mConfigManager.Load(this.Name);

            // Name carries the engine/library pair that the manager splits at '/' to choose the
            // player's voice.
            mVoiceroidManager = new AI_MAKI_JP_Manager(Name);

            YukarinetteLogger.Instance.Debug("end.");
        }

        public override void Closed()
        {
            YukarinetteLogger.Instance.Debug("start.");

            // Writes back any changes made in the options window under the same Name section that
            // Loaded read.
            mConfigManager.Save(this.Name);

            YukarinetteLogger.Instance.Debug("end.");
        }

        public override void Setting()
        {
            YukarinetteLogger.Instance.Debug("start.");

            OptionWindow.Show(mConfigManager, this.Name, Name);

            YukarinetteLogger.Instance.Debug("end.");
        }

        public override void SpeechRecognitionStart()
        {
            YukarinetteLogger.Instance.Debug("start.");

            mVoiceroidManager.Create();

            YukarinetteLogger.Instance.Debug("end.");
        }

        public override void SpeechRecognitionStop()
        {
            YukarinetteLogger.Instance.Debug("start.");

            YukarinetteLogger.Instance.Debug("end.");
        }

        public override void Speech(string text)
        {
            YukarinetteLogger.Instance.Debug("start.");

            // Data is fetched from the config manager on every call rather than stored, so the
            // manager always gets the settings object current at that moment.
            mVoiceroidManager.Speech(text, mConfigManager.Data);

            YukarinetteLogger.Instance.Debug("end.");
        }
    }
}
