/*
 * Exposes the plugin to the host under the name "CeVIO/タカハシ" and forwards host events to a
 * settings manager and a CS_TAKAHASHI_Manager. Loaded must run first: it creates both objects and
 * loads settings from CS_TAKAHASHI_Plugin.dll.config, and Closed saves them back. Each recognized
 * phrase goes to the manager with the current settings data.
 */
namespace Yukarinette.Distribution.Plugin
{
    using Yukarinette.Distribution.Plugin.Core;

    public class CS_TAKAHASHI_Plugin : IYukarinetteInterface
    {

        public override string Name
        {
            get
            {
                // Also used as the settings section name and as the manager's engine/library name,
                // which is split at '/'; changing it changes what the helper is asked to use.
                return "CeVIO/タカハシ";
            }
        }

        public override string GUID
        {
            get
            {
                return "22B65DD2-B5E1-40F8-8FF5-862E2BECD2AF";
            }
        }

        private ConfigManager mConfigManager;

        private VoiceroidManager mVoiceroidManager;

        /**
         * プラグインがロードされた時に1回だけ呼ばれる。
         */
        public override void Loaded()
        {
            YukarinetteLogger.Instance.Debug("start.");
            this.mConfigManager = new ConfigManager("CS_TAKAHASHI_Plugin.dll.config");
            this.mConfigManager.Load(this.Name);
            this.mVoiceroidManager = new CS_TAKAHASHI_Manager(this.Name);
            YukarinetteLogger.Instance.Debug("end.");
        }

        /**
         * プラグインが終了する時、1回だけ呼ばれる。
         */
        public override void Closed()
        {
            YukarinetteLogger.Instance.Debug("start.");
            this.mConfigManager.Save(this.Name);
            YukarinetteLogger.Instance.Debug("end.");
        }

        /**
         * 設定ボタンがクリックされた時、呼ばれる。
         */
        public override void Setting()
        {
            YukarinetteLogger.Instance.Debug("start.");
            OptionWindow.Show(mConfigManager, Name, Name); //最後のNameはパス名になるので、空白やスラッシュに注意
            YukarinetteLogger.Instance.Debug("end.");
        }

        /**
         * 音声認識が開始する時、呼ばれる。
         */
        public override void SpeechRecognitionStart()
        {
            YukarinetteLogger.Instance.Debug("start.");
            // Create is inherited from VoiceroidManager and runs on each recognition start.
            this.mVoiceroidManager.Create();
            YukarinetteLogger.Instance.Debug("end.");
        }

        /**
         * 音声認識が終了した時、呼ばれる。
         */
        public override void SpeechRecognitionStop()
        {
            YukarinetteLogger.Instance.Debug("start.");
            // Stopping recognition does nothing here apart from logging.
            YukarinetteLogger.Instance.Debug("end.");
        }

        /**
         * 音声認識した結果、呼ばれる。
         */
        public override void Speech(string text)
        {
            YukarinetteLogger.Instance.Debug("start.");
            // Settings data is read on each call rather than cached here.
            this.mVoiceroidManager.Speech(text, this.mConfigManager.Data);
            YukarinetteLogger.Instance.Debug("end.");
        }
    }
}
