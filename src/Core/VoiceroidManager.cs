namespace Yukarinette.Distribution.Plugin.Core
{
    /// <summary>
    /// 音声合成管理の基底クラス。認識した文を各マネージャーの SpeechControl に渡す。
    /// </summary>
    public abstract class VoiceroidManager
    {
        /// <summary>
        /// プラグイン名（"エンジン/ライブラリ"）。
        /// </summary>
        protected string mVoiceroidName;

        /// <summary>
        /// インスタンスを初期化する。
        /// </summary>
        /// <param name="voiceroidName">プラグイン名。</param>
        public VoiceroidManager(string voiceroidName)
        {
            mVoiceroidName = voiceroidName;
        }

        /// <summary>
        /// 音声認識開始時に呼ばれる。ファイルの読込は SpeechControl が文ごとに行うので、ここでは何もしない。
        /// </summary>
        public void Create()
        {
            YukarinetteLogger.Instance.Debug("start.");
            YukarinetteLogger.Instance.Debug("end.");
        }

        /// <summary>
        /// 認識した文を読み上げる。
        /// </summary>
        /// <param name="text">認識した文。</param>
        /// <param name="data">設定値。</param>
        public void Speech(string text, ConfigData data)
        {
            SpeechControl(text, data);
        }

        protected abstract void SpeechControl(string text, ConfigData Data);
    }
}
