/*
 * Connects the host's plugin interface to the speech manager. Loading creates a settings store and
 * a manager named after the plugin, the settings window edits that store, closing saves it, and
 * each recognized phrase is passed to the manager with the current settings. Loaded must run
 * before the other calls, which use the fields it sets.
 */
using System.Diagnostics;
using System.IO;
using Yukarinette.Distribution.Plugin.Core;

namespace Yukarinette.Distribution.Plugin
{
    public class CS_TSUZUMI_Plugin : IYukarinetteInterface
    {
        private ConfigManager mConfigManager;
        private VoiceroidManager mVoiceroidManager;

        public override string Name
        {
            // The manager splits this name on '/' into engine and library names, so it must keep
            // that form.
            get { return "CeVIO/すずきつづみ"; }
        }

        public override string GUID
        {
            get { return "FA5D5569-62A4-41CB-8F42-E4773B037933"; }
        }

        public override void Loaded()
        {
            YukarinetteLogger.Instance.Debug("start.");

            // Settings are read from this config file under the plugin's name and saved back under
            // the same name in Closed.
            this.mConfigManager = new ConfigManager("CS_Tsuzumi_Plugin.dll.config");
            this.mConfigManager.Load(this.Name);

            this.mVoiceroidManager = new CS_TSUZUMI_Manager(this.Name);

            YukarinetteLogger.Instance.Debug("end.");
        }

        public override void Closed()
        {
            YukarinetteLogger.Instance.Debug("start.");

            this.mConfigManager.Save(this.Name);

            YukarinetteLogger.Instance.Debug("end.");
        }

        public override void Setting()
        {
            YukarinetteLogger.Instance.Debug("start.");

            OptionWindow.Show(this.mConfigManager, this.Name, this.Name);

            YukarinetteLogger.Instance.Debug("end.");
        }

        public override void SpeechRecognitionStart()
        {
            YukarinetteLogger.Instance.Debug("start.");

            this.mVoiceroidManager.Create();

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

            this.mVoiceroidManager.Speech(text, this.mConfigManager.Data);

            YukarinetteLogger.Instance.Debug("end.");
        }
    }
}
