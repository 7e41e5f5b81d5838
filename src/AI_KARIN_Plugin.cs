/*
 * Turns recognized speech into voice requests for an external playback helper. The plugin class
 * handles the host's lifecycle calls: it loads and saves settings under its Name and passes each
 * recognized text to AI_KARIN_Manager. On every utterance, SpeechControl reloads a rule CSV, a
 * voice preset JSON and a word-replacement file whenever their write times change, and handles "@"
 * style commands. It then picks parameters from the first matching rule, rewrites the text, and
 * writes a JSON request to a temp file. That file's path is sent over HTTP to a running PlayEngine
 * process on localhost, or passed on the command line to a newly started one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Net;
using System.Net.Http;
using Yukarinette.Distribution.Plugin.Core;
using Newtonsoft.Json;
using Speech;
using Newtonsoft.Json.Linq;

namespace Yukarinette.Distribution.Plugin
{
	public class AI_KARIN_Plugin : IYukarinetteInterface
	{
		/// <summary>
		/// Created and loaded in Loaded and saved in Closed; Setting and Speech dereference it, so
		/// Loaded must run first.
		/// </summary>
		private ConfigManager mConfigManager;

		private VoiceroidManager mVoiceroidManager;

		/// <summary>
		/// Name is also the settings key and is split on '/': "CeVIOAI/夏色花梨" gives engine "CeVIOAI"
		/// (Engine2) and library "夏色花梨" (Engine1).
		/// </summary>
		public override string Name { get { return "CeVIOAI/夏色花梨"; } }

		public override string GUID { get { return "43D145E0-154D-4098-8A83-30066750210E"; } }

		public override void Loaded()
		{
			YukarinetteLogger.Instance.Debug("start.");
			mConfigManager = new ConfigManager("AI_Karin_Plugin.dll.config");
			mConfigManager.Load(Name);
			// Held through the base type, so only base members are called from this class.
			mVoiceroidManager = new AI_KARIN_Manager(Name);
			YukarinetteLogger.Instance.Debug("end.");
		}

		public override void Closed()
		{
			YukarinetteLogger.Instance.Debug("start.");
			// Saves under the same Name key that Load used in Loaded.
			mConfigManager.Save(this.Name);
			YukarinetteLogger.Instance.Debug("end.");
		}

		public override void Setting()
		{
			YukarinetteLogger.Instance.Debug("start.");
			OptionWindow.Show(mConfigManager, Name, Name);
			YukarinetteLogger.Instance.Debug("end.");
		}

		public override void SpeechRecognitionStart()
		{
			YukarinetteLogger.Instance.Debug("start.");
			// 開始時に初期処理しちゃいましょう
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
			// The current config Data is passed on every call, so changes made in the option
			// window apply from the next utterance.
			mVoiceroidManager.Speech(text, mConfigManager.Data);
			YukarinetteLogger.Instance.Debug("end.");
		}
	}

	/// <summary>
	/// Holds the rule, dictionary and preset tables, the active "@" voice style and one HttpClient
	/// for talking to the playback helper.
	/// </summary>
	public class AI_KARIN_Manager : VoiceroidManager, IDisposable
	{
		private HttpClient netclient;
		/// <summary>
		/// The three tables and LibraryNames are static, so every instance reads and reloads the
		/// same data.
		/// </summary>
		private static List<CSVDataList> judgeDataList = new List<CSVDataList>();
		private static Dictionary<string, string> DicDataList = new Dictionary<string, string>();
		private static List<object> ParamDataList = new List<object>();
		private static SpeechEngineInfo[] LibraryNames = new SpeechEngineInfo[0];
		private String _LibraryName = "";

		/// <summary>
		/// Last observed write times of the CSV, dictionary and JSON files, compared with the files
		/// on each call.
		/// </summary>
		DateTime dtUpdate = new DateTime(0);
		DateTime dtDicUpdate = new DateTime(0);
		DateTime dtJsonUpdate = new DateTime(0);
		/// <summary>
		/// These flags force the first load even when a file's time equals the stored value.
		/// </summary>
		bool CSVloaded = false;
		bool Dicloaded = false;
		bool Jsonloaded = false;
		String State_VoiceStyle;

		public AI_KARIN_Manager(String voiceroidName) : base(voiceroidName)
		{
			_LibraryName = voiceroidName;
			YukarinetteLogger.Instance.Debug("start.");

			// 利用可能な音声合成ライブラリの一覧を取得する
			try
			{
				// If enumeration throws, LibraryNames stays empty and the host's bitness alone
				// picks the helper build.
				LibraryNames = SpeechController.GetAllSpeechEngine(true);
			}
			catch
			{
			}

			//httpClient生成
			try
			{
				// These ServicePointManager and AppContext settings apply to the whole process,
				// not just this client; any failure is ignored.
				ServicePointManager.Expect100Continue = false;
				ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
				ServicePointManager.DefaultConnectionLimit = 50;
				ServicePointManager.MaxServicePoints = 50;
				AppContext.SetSwitch("System.Net.Http.UseSocketsHttpHandler", true);
				AppContext.SetSwitch("System.Net.Http.SocketsHttpHandler.Http2Support", true);
			}
			catch
			{
			}

			try
			{
				// The 10-second timeout bounds the blocking request in SpeechControl, and
				// ConnectionClose makes each request use a fresh connection.
				netclient = new HttpClient();
				netclient.DefaultRequestHeaders.ExpectContinue = false;
				netclient.DefaultRequestHeaders.ConnectionClose = true;
				netclient.Timeout = new TimeSpan(0, 0, 10);
			}
			catch
			{
			}


			YukarinetteLogger.Instance.Debug("end.");
		}

		public void Dispose()
		{
			try
			{
				netclient?.Dispose();
			}
			catch
			{
			}
		}

		protected override void SpeechControl(string text, ConfigData Data)
		{
			YukarinetteLogger.Instance.Debug("start. text=" + text);

			// 編集更新日時を保管 
			DateTime dtl_dtUpdate = dtUpdate;
			// Each snapshot is compared with its file's current write time below; a difference or
			// an unset loaded flag triggers a reload.
			DateTime dtl_dtDicUpdate = dtDicUpdate;
			DateTime dtl_dtJsonUpdate = dtJsonUpdate;

			//　file更新確認して読み替え関数読み込み
			try
			{
				//ファイル読み込み
				var fiCSV = new FileInfo(Data.CSVFile);
				try
				{
					dtUpdate = fiCSV.LastWriteTime;
				}
				catch (Exception e)
				{
					dtUpdate = fiCSV.CreationTime;
				}

				// Comparing ToFileTime values compares the times as 64-bit integers.
				if (! CSVloaded || dtl_dtUpdate.ToFileTime() != dtUpdate.ToFileTime())
				{
					// The list is cleared before reading, so an error partway through leaves only
					// the rows parsed so far.
					judgeDataList.Clear();

					StreamReader reader = null;
                    try
                    {
						dtUpdate = dtl_dtUpdate;
						reader = new StreamReader(Data.CSVFile, System.Text.Encoding.GetEncoding("Shift_JIS"));
						while (!reader.EndOfStream)
						{
							// Quotes are stripped and lines are split on every comma, so a quoted
							// comma also splits. Columns: 0 mode, 1 keyword, 2 style, 3 pitch, 4
							// speed, 5 accent, 6 volume, 7 quality.
							List<string> values = reader.ReadLine().Replace("\"", "").Split(',').ToList();
							while (values.Count < 9) values.Add(""); // 配列数が足りない場合、埋める
							CSVDataList adddata = new CSVDataList();

							// Rows with an empty mode or keyword are skipped. A mode other than
							// "完全" (exact, 1) or "一部" (partial, 2) becomes 0, and such rules never
							// match.
							if (!string.IsNullOrEmpty(values[0]) && !string.IsNullOrEmpty(values[1]))
							{
								adddata.RunMode = 0;
								if ((values[0].Trim() == "完全")) adddata.RunMode = 1;
								if ((values[0].Trim() == "一部")) adddata.RunMode = 2;
								//條件
								values[1] = values[1].Replace(" ", "");
								adddata.Keyword = values[1];
								adddata.StyleMode = values[2];
								// Defaults apply when a column is empty or non-numeric;
								// float.TryParse sets its output to 0 on failure, so each failed
								// parse puts its default back.
								adddata.Pitch = 0; adddata.Speed = 1;
								adddata.Accent = 1; adddata.Volume = 1;
								adddata.Quality = 1;
								float.TryParse(values[3], out adddata.Pitch);
								if (!float.TryParse(values[4], out adddata.Speed)) adddata.Speed = 1;
								if (!float.TryParse(values[5], out adddata.Accent)) adddata.Accent = 1;
								if (!float.TryParse(values[6], out adddata.Volume)) adddata.Volume = 1;
								if (!float.TryParse(values[7], out adddata.Quality)) adddata.Quality = 1;

								judgeDataList.Add(adddata);

							}
						}
						YukarinetteLogger.Instance.Debug("[info]ファイルを読み込みました" + text);
                    }
					catch (Exception e) {

						YukarinetteLogger.Instance.Debug("[ERROR] ファイル読み込み失敗 " + e.Message);

					}
                    finally
                    {
						if (reader != null)
                        {
							reader.Close();
						}
                    }
					// Set even when reading failed, so a missing file does not stop the rest of
					// the method.
					CSVloaded = true;
				}


			}
			catch (Exception e)
			{
				YukarinetteLogger.Instance.Debug("[ERROR] CSV更新確認or読込失敗:" + e.Message);
			}

			//Json更新確認
			try
			{

				// The preset file is looked up beside the host executable (first command-line
				// argument), not beside the plugin DLL.
				string appPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Environment.GetCommandLineArgs()[0]),"CeVIOPreset.json");
				//ファイル読み込み
				var fi = new FileInfo(appPath);
				try
				{
					dtJsonUpdate = fi.LastWriteTime;
				}
				catch (Exception e)
				{
					dtJsonUpdate = fi.CreationTime;
				}

				if (! Jsonloaded || dtl_dtJsonUpdate.ToFileTime() != dtJsonUpdate.ToFileTime())
				{

					try
					{
						//ファイル読込
						if (File.Exists(appPath))
						{
							//ファイルから文字列を読み込む
							using (StreamReader jsonReader = new StreamReader(appPath, Encoding.UTF8))
							{
								// Expects a JSON array of objects; a null result becomes an empty
								// list. A missing file leaves the previous presets in place.
								ParamDataList = JsonConvert.DeserializeObject<List<object>>(jsonReader.ReadToEnd()) ?? new List<object>();
							}
						};
					}
					catch (Exception e)
					{
						//エラーが発生したらコンソールに出力する。
						Console.WriteLine("-------------------------------------");
						// Errors here go to the console rather than the logger, and ParamDataList
						// keeps its previous contents.
						Console.WriteLine("■エラー：" + e.Message);
					}

					Jsonloaded = true;
				}


			}
			catch (Exception e)
			{
				YukarinetteLogger.Instance.Debug("[ERROR] JSON更新確認or読込失敗:" + e.Message);
			}


			//　file更新確認して読み替え関数読み込み
			try
			{
				//ファイル読み込み
				var fiDic = new FileInfo(Data.DicFile);
				try
				{
					dtDicUpdate = fiDic.LastWriteTime;
				}
				catch (Exception e)
				{
					dtDicUpdate = fiDic.CreationTime;
				}

				if (!Dicloaded || dtl_dtDicUpdate.ToFileTime() != dtDicUpdate.ToFileTime())
				{
					DicDataList.Clear();

					StreamReader reader = null;
					try
					{
						dtDicUpdate = dtl_dtDicUpdate;
						reader = new StreamReader(Data.DicFile, System.Text.Encoding.GetEncoding("Shift_JIS"));
						while (!reader.EndOfStream)
						{
							// Later rows overwrite earlier ones with the same key. Rows with an
							// empty first column are skipped, and a missing second column maps the
							// word to "", which removes it.
							List<string> values = reader.ReadLine().Replace("\"", "").Split(',').ToList();
							while (values.Count < 2) values.Add(""); // 配列数が足りない場合、埋める
							//DataList[0]：元のワード、DataList[1]：置き換えたワード
							if (values[0] != "") DicDataList[values[0]] = values[1];
						}
						YukarinetteLogger.Instance.Debug("[info]ファイルを読み込みました" + text);
					}
					catch (Exception e)
					{

						YukarinetteLogger.Instance.Debug("[ERROR] ファイル読み込み失敗 " + e.Message);

					}
					finally
					{
						if (reader != null)
						{
							reader.Close();
						}
					}
					Dicloaded = true;
				}


			}
			catch (Exception e)
			{
				YukarinetteLogger.Instance.Debug("[ERROR] Dic更新確認or読込失敗:" + e.Message);
			}

			// nowText keeps the original text for "@" handling and rule matching; dictionary
			// replacement later changes only text.
			String nowText = text;
			//発声スタイルの変更指示
			if (nowText.Length > 0 && nowText.Substring(0, 1) == "@")
			{
				//変更指示の場合、声質を変更して終了
				if(nowText == "@")
                {
					// A bare "@" resets to the configured style. Style commands are never spoken
					// because every branch returns.
					State_VoiceStyle = null;
					return;
				}

				//下記字句との前方のみ一致で判定
				if (nowText.Substring(nowText.Length - 1, 1) == "。")
				{
					// "@happy。" becomes "happy" (the trailing 。 is dropped), and "@happy" also
					// becomes "happy".
					State_VoiceStyle = nowText.Substring(1, nowText.Length - 2);
				}
				else
				{
					State_VoiceStyle = nowText.Substring(1, nowText.Length - 1);
				}
				return;
			};

			//現在の声質を設定
			String CalledVoiceStyle = (string.IsNullOrEmpty(State_VoiceStyle)) ? Data.VoiceStyle : State_VoiceStyle;
			// Config values are the defaults; a matching rule replaces the style and all five
			// numbers together.
			float CalledSpeed = Data.Speed;
			float CalledPitch = Data.Pitch;
			float CalledAccent = Data.Accent;
			float CalledVolume = Data.Volume;
			float CalledQuality = Data.Quality;
			//声質名称にスペースが入っていた場合最初で消す
			CalledVoiceStyle = CalledVoiceStyle?.Replace(" ", "");


			//追加判定
			int cnt = 0;
			try
			{
				lock (judgeDataList)
				{
					foreach (CSVDataList rule in judgeDataList)
					{
						// cnt is the 1-based index of the rule being checked, used in the log
						// messages.
						cnt++;
						//まずはモードでバッファボイス
						if (rule.RunMode != 0)
						{
							// && binds tighter than ||, so each mode is paired with its own test.
							// Only the first matching rule in file order applies, because of the
							// break.
							if (rule.RunMode == 1 && nowText == rule.Keyword.TrimStart().TrimEnd() || rule.RunMode == 2 && nowText.IndexOf(rule.Keyword) >= 0)
							{
								// （完全一致）または（部分一致）であった場合
								CalledVoiceStyle = rule.StyleMode;
								CalledSpeed = rule.Speed;
								CalledPitch = rule.Pitch;
								CalledAccent = rule.Accent;
								CalledVolume = rule.Volume;
								CalledQuality = rule.Quality;
								YukarinetteLogger.Instance.Debug("[INFO] 最終判断(" + cnt + "行): 認識文字＝" + text);
								break; // 変更したら終了
							}
						}
					}
				}
			}
			catch (Exception e) {
				YukarinetteLogger.Instance.Debug("[ERROR] 条件判断失敗(" + cnt + "行):" + e.Message);
				nowText = text;
			}

			//エンジン種類
			String[] engineAndLibrary = _LibraryName.Split('/');

			//エンジンごとの特殊な読み替え辞典
			//読み変換
			foreach (KeyValuePair<string, string> dic in DicDataList)
			{
				// Replacements run in dictionary enumeration order, each on the output of the
				// previous one, so A→B followed by B→C turns A into C.
				text = text.Replace(dic.Key, dic.Value);
			}

			//ローマ字読み変換とIF補助プログラムが遅い対策・N対策
			if (Data.FixEnglish)
			{
			text = RomaConvert.RomaToHira(text);
			}
			// FixLastword is appended after the conversions, so it is never replaced or converted
			// itself.
			text += Data.FixLastword;

            try
            {

				//TempFile取得
				String sAddFile = Path.GetTempFileName();

				// GetTempFileName creates an empty file; it is filled with this JSON, and only its
				// path is given to the helper.
				IDictionary<string, Object> data = new Dictionary<string, Object>();
				data["Speed"] = CalledSpeed;
				// Pitch p maps to p/2 − 0.5: 1 gives 0, 0 gives −0.5, 2 gives 0.5.
				data["Pitch"] = CalledPitch / 2.0f - 0.5f;
				data["Accent"] = CalledAccent;
				data["Volume"] = CalledVolume;
				// Quality is halved, so the default 1 gives 0.5.
				data["Quality"] = CalledQuality / 2.0f;
				data["NoSettings"] = false;
				data["Text"] = text;
				data["Engine1"] = engineAndLibrary[1];
				data["Engine2"] = engineAndLibrary[0];

				YukarinetteLogger.Instance.Debug("[INFO] Style=" + CalledVoiceStyle);
				//Styleパラメータを差し込む
				IDictionary<string, Object> voiceParam = new Dictionary<string, Object>();
				// Preset names are compared with spaces removed, like CalledVoiceStyle. Only the
				// first matching preset applies. Its other properties become uint values, and
				// non-numeric or negative values become 0: {"Name":"Happy","Joy":"80"} gives
				// Joy=80.
				foreach (JObject param in ParamDataList)
                {
					YukarinetteLogger.Instance.Debug("[INFO] check Style=" + ((String)param["Name"]).Replace(" ","").Trim()+ " <> " + CalledVoiceStyle);
					if (((String)param["Name"]).Replace(" ", "").Trim() == CalledVoiceStyle?.Trim())
                    {
                        foreach (KeyValuePair<string, JToken> kvp in param)
                        {
							YukarinetteLogger.Instance.Debug("[INFO] Style OK.,");
							uint value = 0;
							uint.TryParse(kvp.Value.ToString(), out value);
							if (kvp.Key != "Name") voiceParam[kvp.Key] = value;
                        }
						break;
                    }
                }
				// VoiceParam is stored as a JSON string inside the outer JSON, not as a nested
				// object.
				data["VoiceParam"] = JsonConvert.SerializeObject(voiceParam);

				//パラメータ書式化
				using (StreamWriter sw = new StreamWriter(sAddFile, false, Encoding.UTF8))
				{
					sw.Write(JsonConvert.SerializeObject(data));
					sw.Close();
				}

				// Defaults to the 32-bit helper in the PE subfolder.
				String playerFolder = "PE";
				String playerExe = "PlayEngine.exe";
				// The helper is 64-bit when the matching engine reports a 64-bit process or when
				// the host itself is 64-bit; the lookup matches EngineName to the part before '/'
				// and LibraryName to the part after. LibraryNames stays empty if engine
				// enumeration failed in the constructor, and then the host alone decides.
				if ((LibraryNames.Where(item => item.EngineName == (String)data["Engine2"] && item.LibraryName == (String)data["Engine1"]).Select(item => item.Is64BitProcess).Count() > 0 && LibraryNames.Where(item => item.EngineName == (String)data["Engine2"] && item.LibraryName == (String)data["Engine1"]).Select(item => item.Is64BitProcess).First()) || Environment.Is64BitProcess)
				{
					playerFolder = "PE64";
					playerExe = "PlayEngine64.exe";
				}
				// The process checked and the port chosen follow playerFolder, so a 32-bit host that chose
				// PlayEngine64.exe above looks for "PlayEngine64" and sends to 35741.
				if (Process.GetProcessesByName(playerFolder == "PE64" ? "PlayEngine64" : "PlayEngine").Length > 0)
				{
					// 35741 is used for the 64-bit helper and 35740 for the 32-bit one.
					int iPort = (playerFolder == "PE64" ? 35741 : 35740);
					using (var request = new HttpRequestMessage())
					{
						// The temp path is URI-escaped into the file query parameter of a GET to
						// localhost.
						var uri = $"http://127.0.0.1:{iPort}/api/play?file={Uri.EscapeDataString(sAddFile)}";
						request.Method = HttpMethod.Get;
						request.RequestUri = new Uri(uri);
						var response = netclient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
						// Blocks synchronously until the response body has been read, up to the
						// 10-second client timeout; the body is discarded.
						response.ConfigureAwait(false).GetAwaiter().GetResult().Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
					}

				}
				else
				{
					// With no helper running, it is started from the PE or PE64 folder beside the
					// plugin DLL with the quoted temp path as its argument. DebugMode makes its
					// window visible.
					Process.Start(new ProcessStartInfo()
					{
						FileName = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), playerFolder, playerExe),
						Arguments = "\"" + sAddFile + "\"",
						CreateNoWindow = true,
						UseShellExecute = true,
						WorkingDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
						WindowStyle = (Data.DebugMode ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden)
					});

				}
			}
			catch (Exception e)
			{
				// Any failure while building or sending the request is only logged, so the
				// utterance is silently not spoken.
				YukarinetteLogger.Instance.Debug("[ERROR] 実行失敗2：" + e.Message);
			}
			YukarinetteLogger.Instance.Debug("end.");
		}
	}


}
