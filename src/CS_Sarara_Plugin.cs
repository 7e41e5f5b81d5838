/*
 * Connects the host's plugin callbacks to the configuration and the voice manager. Loaded must run
 * first: it reads settings from CS_Sarara_Plugin.dll.config and builds a CS_SARARA_Manager. Every
 * other callback uses those two objects, so calling one earlier hits a null field. Speech hands
 * each recognized text to the manager together with the current configuration data.
 */
using System.IO;
using System.Diagnostics;
using System.Configuration;
using Yukarinette.Distribution.Plugin.Core;

namespace Yukarinette.Distribution.Plugin
{
    public class CS_SARARA_Plugin : IYukarinetteInterface
    {
        public override string Name
        {
            get
            {
                // This name is also given to the manager, which splits it at '/' into engine and
                // library names, so it must keep that form.
                return "CeVIO/さとうささら";
            }
        }

        public override string GUID
        {
            get
            {
                return "3C864D99-0FE0-4E74-9688-BE4D647B857B";
            }
        }

        private ConfigManager mConfigManager = null;
        private VoiceroidManager mVoiceroidManager = null;

        /// <summary>
        /// プラグインロード時に呼ばれる。
        /// </summary>
        public override void Loaded()
        {
            YukarinetteLogger.Instance.Debug("start.");
            // 設定ファイルを読み込む
            mConfigManager = new ConfigManager("CS_Sarara_Plugin.dll.config");
            mConfigManager.Load(Name);
            // Created once here, so the '@' style state the manager holds carries over between
            // Speech calls.
            mVoiceroidManager = new CS_SARARA_Manager(Name);
            YukarinetteLogger.Instance.Debug("end.");
        }
        /// <summary>
        /// プラグイン解放時に呼ばれる。
        /// </summary>
        public override void Closed()
        {
            YukarinetteLogger.Instance.Debug("start.");
            // 設定ファイルを保存する
            mConfigManager.Save(Name);
            YukarinetteLogger.Instance.Debug("end.");
        }
        /// <summary>
        /// 設定ウインドウを表示する。
        /// </summary>
        public override void Setting()
        {
            YukarinetteLogger.Instance.Debug("start.");
            // 設定ウインドウを表示する
            OptionWindow.Show(mConfigManager, Name, Name);
            YukarinetteLogger.Instance.Debug("end.");
        }
        /// <summary>
        /// 音声認識開始時に呼ばれる。
        /// </summary>
        public override void SpeechRecognitionStart()
        {
            YukarinetteLogger.Instance.Debug("start.");
            mVoiceroidManager.Create();
            YukarinetteLogger.Instance.Debug("end.");
        }
        /// <summary>
        /// 音声認識停止時に呼ばれる。
        /// </summary>
        public override void SpeechRecognitionStop()
        {
            YukarinetteLogger.Instance.Debug("start.");
            YukarinetteLogger.Instance.Debug("end.");
        }
        /// <summary>
        /// 音声合成を行う。
        /// </summary>
        public override void Speech(string text)
        {
            YukarinetteLogger.Instance.Debug("start.");
            // mConfigManager.Data is read on each call rather than kept in this class.
            mVoiceroidManager.Speech(text, mConfigManager.Data);
            YukarinetteLogger.Instance.Debug("end.");
        }
    }
}
