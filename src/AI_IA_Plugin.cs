/*
 * Entry point the host calls into. On load it reads saved settings and creates the speech manager.
 * On close it saves the settings, on request it opens the settings window, and it hands each
 * recognized text, together with the current settings, to the manager.
 */
using Yukarinette.Distribution.Plugin.Core;

namespace Yukarinette.Distribution.Plugin
{
	public class AI_IA_Plugin : IYukarinetteInterface
	{
		#region 定数
		/// <summary>
		/// このプラグインの名前です
		/// </summary>
		public override string Name { get { return "CeVIOAI/IA"; } }
		/// <summary>
		/// このプラグインのGUIDです。
		/// </summary>
		public override string GUID { get { return "0A6BC9AC-A831-4BB1-B746-C43ACB28408A"; } }
		#endregion

		#region メンバ
		private ConfigManager mConfigManager;
		private VoiceroidManager mVoiceroidManager;
		#endregion

		#region プラグイン基本処理
		public override void Loaded()
		{
			YukarinetteLogger.Instance.Debug("start.");
			// Settings are kept under this plugin's Name in the named config file and are written
			// back in Closed.
			mConfigManager = new ConfigManager("AI_IA_Plugin.dll.config");
			mConfigManager.Load(this.Name);
			// The manager receives the Name "CeVIOAI/IA", which it later splits at '/' into engine
			// and library.
			mVoiceroidManager = new AI_IA_Manager(this.Name);
			YukarinetteLogger.Instance.Debug("end.");
		}

		public override void Closed()
		{
			YukarinetteLogger.Instance.Debug("start.");
			mConfigManager.Save(this.Name);
			YukarinetteLogger.Instance.Debug("end.");
		}
		#endregion

		#region 呼び出し関数
		public override void Setting()
		{
			YukarinetteLogger.Instance.Debug("start.");
			OptionWindow.Show(mConfigManager, this.Name, this.Name);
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

			// Stopping recognition does nothing here beyond logging.
			YukarinetteLogger.Instance.Debug("end.");
		}

		public override void Speech(string text)
		{
			YukarinetteLogger.Instance.Debug("start.");
			// Settings are read from mConfigManager.Data on each utterance rather than being
			// cached in this class.
			mVoiceroidManager.Speech(text, mConfigManager.Data);
			YukarinetteLogger.Instance.Debug("end.");
		}
		#endregion
	}
}
