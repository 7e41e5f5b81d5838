/*
 * Connects the host program to CS_ONE_Manager. Loaded builds the config manager and the speech
 * manager, and Speech passes the current config data on every call, so a changed setting applies
 * to the next line spoken. Closed saves the settings under the same name used to load them.
 */
using Yukarinette.Distribution.Plugin.Core;

namespace Yukarinette.Distribution.Plugin
{
    /// <summary>
    /// CeVIOプラグクラスです。
    /// </summary>
    public class CS_ONE_Plugin : IYukarinetteInterface
    {
        /// <summary>
        /// コンフィグ管理クラス。
        /// </summary>
        private ConfigManager mConfigManager;
        /// <summary>
        /// VOICEROID管理クラス。
        /// </summary>
        private VoiceroidManager mVoiceroidManager;
        /// <summary>
        /// プラグの名前。
        /// </summary>
        public override string Name
        {
            // Also passed as the config section key and as the manager's "engine/library" name,
            // which is split at '/'.
            get { return "CeVIO/ONE"; }
        }
        /// <summary>
        /// プラグのGUID。
        /// </summary>
        public override string GUID
        {
            get { return "EA111FAB-72FB-4A67-ADC7-A5818FE6CCC6"; }
        }
        /// <summary>
        /// プラグがロードされたときに呼び出されます。
        /// </summary>
        public override void Loaded()
        {
            YukarinetteLogger.Instance.Debug("start.");
            // Loaded must run before any other member here, because it creates both fields they
            // use.
            mConfigManager = new ConfigManager("CS_ONE_Plugin.dll.config");
            mConfigManager.Load(Name);
            // The name gives engine "CeVIO" and library "ONE" when the manager sends its play
            // request.
            mVoiceroidManager = new CS_ONE_Manager(Name);
            YukarinetteLogger.Instance.Debug("end.");
        }
        /// <summary>
        /// プラグが解放されたときに呼び出されます。
        /// </summary>
        public override void Closed()
        {
            YukarinetteLogger.Instance.Debug("start.");
            // Saved under the same Name that Loaded read, so the settings persist between
            // sessions.
            mConfigManager.Save(Name);
            YukarinetteLogger.Instance.Debug("end.");
        }
        /// <summary>
        /// 設定画面が開かれたときに呼び出されます。
        /// </summary>
        public override void Setting()
        {
            YukarinetteLogger.Instance.Debug("start.");
            // Name is passed twice, as the config key and as a second argument.
            OptionWindow.Show(mConfigManager, Name, Name);
            YukarinetteLogger.Instance.Debug("end.");
        }
        /// <summary>
        /// 音声認識開始時に呼び出されます。
        /// </summary>
        public override void SpeechRecognitionStart()
        {
            YukarinetteLogger.Instance.Debug("start.");
            mVoiceroidManager.Create();
            YukarinetteLogger.Instance.Debug("end.");
        }
        /// <summary>
        /// 音声認識終了時に呼び出されます。
        /// </summary>
        public override void SpeechRecognitionStop()
        {
            YukarinetteLogger.Instance.Debug("start.");
            YukarinetteLogger.Instance.Debug("end.");
        }
        /// <summary>
        /// しゃべらせるときに呼び出されます。
        /// </summary>
        /// <param name="text"></param>
        public override void Speech(string text)
        {
            YukarinetteLogger.Instance.Debug("start.");
            // The config data is read fresh on every call, not cached when the manager is built.
            mVoiceroidManager.Speech(text, mConfigManager.Data);
            YukarinetteLogger.Instance.Debug("end.");
        }
    }
}
