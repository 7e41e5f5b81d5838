/*
 * Connects the host's plugin callbacks to a config manager and an AI_ONE_Manager, both keyed by
 * the name "CeVIOAI/ONE". Loaded must run first, because every other callback uses the objects it
 * creates. Closed saves the config, Setting opens the options window, and Speech passes each text
 * with the current config data to the manager.
 */
namespace Yukarinette.Distribution.Plugin
{
    using System.Diagnostics;
    using System.Runtime.CompilerServices;
    using Yukarinette.Distribution.Plugin.Core;

    public class AI_ONE_Plugin : IYukarinetteInterface
    {
        // このプラグインのコンフィグファイルを管理するコンフィグマネージャー
        private ConfigManager mConfigManager;
        // このプラグインの音声ソフトを管理するクラス
        private VoiceroidManager mVoiceroidManager;

        // この音声ソフトの名前
        public override string Name { get { return "CeVIOAI/ONE"; } }

        // この音声ソフトのGUID
        // 他のプラグインと重複しないように独自の値に設定する。
        public override string GUID { get { return "843A8E01-CDF5-4EC0-830E-CE744E7D70F6"; } }

        // プラグインのロードが完了した時に呼び出されます。
        public override void Loaded()
        {
            YukarinetteLogger.Instance.Debug("start.");
            // 第一引数はコンフィグファイルの名前
            mConfigManager = new ConfigManager("AI_ONE_Plugin.dll.config");
            // Name is used as the config key and as the manager's engine/library string, which is
            // later split at '/', and is passed twice to the options window.
            mConfigManager.Load(Name);
            mVoiceroidManager = new AI_ONE_Manager(Name);
            YukarinetteLogger.Instance.Debug("end.");
        }

        // プラグインが終了する時に呼び出されます。
        public override void Closed()
        {
            YukarinetteLogger.Instance.Debug("start.");
            mConfigManager.Save(Name);
            YukarinetteLogger.Instance.Debug("end.");
        }

        // 設定画面を表示する時に呼び出されます。
        public override void Setting()
        {
            YukarinetteLogger.Instance.Debug("start.");
            OptionWindow.Show(mConfigManager, Name, Name);
            YukarinetteLogger.Instance.Debug("end.");
        }

        // 認識を開始します。
        public override void SpeechRecognitionStart()
        {
            YukarinetteLogger.Instance.Debug("start.");
            mVoiceroidManager.Create();
            YukarinetteLogger.Instance.Debug("end.");
        }

        // 認識を終了します。
        public override void SpeechRecognitionStop()
        {
            YukarinetteLogger.Instance.Debug("start.");
            // Only logs; the manager and any started helper are left as they are for the next
            // start.
            YukarinetteLogger.Instance.Debug("end.");
        }

        // 発話します。
        public override void Speech(string text)
        {
            YukarinetteLogger.Instance.Debug("start.");
            // mConfigManager.Data is fetched on each call rather than kept from Loaded.
            mVoiceroidManager.Speech(text, mConfigManager.Data);
            YukarinetteLogger.Instance.Debug("end.");
        }
    }
}
