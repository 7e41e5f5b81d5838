/*
 * Connects the host's plugin interface to AI_ROSA_Manager. Loaded reads the configuration section
 * named by Name and creates the manager, Setting opens the options window, and Speech hands each
 * recognized text with the current configuration to the manager. Loaded must run before the other
 * members, since they use the objects it creates.
 */
using System;
using Yukarinette;

namespace Yukarinette.Distribution.Plugin
{
    public class AI_ROSA_Plugin : Yukarinette.IYukarinetteInterface
    {
        private Core.ConfigManager mConfigManager = null;
        private Core.VoiceroidManager mVoiceroidManager = null;

        public override String Name
        {
            // Also serves as the configuration section name and as the manager's engine/library
            // name, which is split at '/'.
            get { return "CeVIOAI/ROSA"; }
        }

        public override String GUID
        {
            get { return "2993D524-8CA5-4C43-BF4B-F769682387EC"; }
        }

        public override void Loaded()
        {
            YukarinetteLogger.Instance.Debug("start.");
            mConfigManager = new Core.ConfigManager("AI_ROSA_Plugin.dll.config");
            mConfigManager.Load(Name);
            mVoiceroidManager = new AI_ROSA_Manager(Name);
            YukarinetteLogger.Instance.Debug("end.");
            return;
        }

        public override void Closed()
        {
            YukarinetteLogger.Instance.Debug("start.");
            // Saves under the same section name that Loaded read.
            mConfigManager.Save(Name);
            YukarinetteLogger.Instance.Debug("end.");
        }
        public override void Setting()
        {
            YukarinetteLogger.Instance.Debug("start.");
            Core.OptionWindow.Show(mConfigManager, Name, Name);
            YukarinetteLogger.Instance.Debug("end.");
        }

        public override void SpeechRecognitionStart()
        {
            YukarinetteLogger.Instance.Debug("start.");
            // Create runs on every recognition start, not just once.
            mVoiceroidManager.Create();
            YukarinetteLogger.Instance.Debug("end.");
        }

        public override void SpeechRecognitionStop()
        {
            YukarinetteLogger.Instance.Debug("start.");
            YukarinetteLogger.Instance.Debug("end.");
            return;
        }

        public override void Speech(String text)
        {
            YukarinetteLogger.Instance.Debug("start.");
            // mConfigManager.Data is read on each call rather than kept by the manager.
            mVoiceroidManager.Speech(text, mConfigManager.Data);
            YukarinetteLogger.Instance.Debug("end.");
            return;
        }
    }
}
