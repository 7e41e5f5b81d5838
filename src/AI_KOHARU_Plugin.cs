/*
 * Plugin entry point that the host calls through IYukarinetteInterface. Loaded must run first,
 * since it creates the settings manager and the speech manager that every later callback uses.
 * Speech passes each recognized text, together with the current settings, to the speech manager.
 */
using Yukarinette.Distribution.Plugin.Core;

namespace Yukarinette.Distribution.Plugin
{
    /// <summary>
    /// プラグイン本体
    /// </summary>
    public class AI_KOHARU_Plugin : IYukarinetteInterface
    {
        #region メンバー変数

        /// <summary>
        /// 設定管理クラス
        /// </summary>
        private ConfigManager mConfigManager;

        /// <summary>
        /// 再生の窓のプロセスを管理するクラス
        /// </summary>
        private VoiceroidManager mVoiceroidManager;

        #endregion

        #region プロパティ

        /// <summary>
        /// プラグイン名称
        /// </summary>
        public override string Name
        {
            // Also used as the settings section key and as the manager name, which the manager
            // splits at "/" into engine and library parts.
            get { return "CeVIOAI/小春六花"; }
        }

        /// <summary>
        /// GUID
        /// </summary>
        public override string GUID
        {
            // Fixed identifier returned to the host.
            get { return "63D71AD7-249C-413F-95D9-4E7252A2AEDF"; }
        }
        #endregion

        #region メソッド

        /// <summary>
        /// プラグイン読み込み完了直後
        /// </summary>
        public override void Loaded()
        {
            // Creates and loads the settings before building the manager; every other callback
            // depends on both fields.
            YukarinetteLogger.Instance.Debug("start.");

            // インスタンス生成
            mConfigManager = new ConfigManager("AI_Koharu_Plugin.dll.config");

            // 設定情報読み込み
            mConfigManager.Load(this.Name);

            // 再生の窓管理クラスを生成
            mVoiceroidManager = new AI_KOHARU_Manager(this.Name);


            YukarinetteLogger.Instance.Debug("end.");
        }

        /// <summary>
        /// 音声認識終了直前
        /// </summary>
        public override void Closed()
        {
            // Saves the current settings under the plugin name.
            YukarinetteLogger.Instance.Debug("start.");

            // 設定情報保存
            mConfigManager.Save(this.Name);

            YukarinetteLogger.Instance.Debug("end.");
        }

        /// <summary>
        /// [オプション → プラグイン一覧]選択時の設定画面表示
        /// </summary>
        public override void Setting()
        {
            // Opens the options window on the same ConfigManager whose Data each Speech call
            // passes on.
            YukarinetteLogger.Instance.Debug("start.");

            // 設定画面表示
            OptionWindow.Show(this.mConfigManager, this.Name, this.Name);

            YukarinetteLogger.Instance.Debug("end.");
        }

        /// <summary>
        /// 音声認識開始直後
        /// </summary>
        public override void SpeechRecognitionStart()
        {
            // Throws if Loaded has not run, because the manager field is still null.
            YukarinetteLogger.Instance.Debug("start.");

            // 再生の窓管理を生成
            mVoiceroidManager.Create();

            YukarinetteLogger.Instance.Debug("end.");
        }

        /// <summary>
        /// 音声認識終了直前
        /// </summary>
        public override void SpeechRecognitionStop()
        {
            YukarinetteLogger.Instance.Debug("start.");

            YukarinetteLogger.Instance.Debug("end.");
        }
        /// <summary>
        /// 音声認識変換終了直後
        /// </summary>
        /// <param name="text">読み上げの文字列</param>
        public override void Speech(string text)
        {
            // Hands the text and the current settings object to the speech manager.
            YukarinetteLogger.Instance.Debug("start.");

            // 音声出力
            mVoiceroidManager.Speech(text, this.mConfigManager.Data);

            YukarinetteLogger.Instance.Debug("end.");
        }
        #endregion

    }
}
