/*
 * Turns recognized speech into playback requests for an external player program, as a plugin for
 * the Yukarinette host. The plugin class builds a config manager and a manager in Loaded and then
 * forwards each recognized text with the current config data to that manager. The manager's
 * SpeechControl re-reads a Shift_JIS rule CSV, a CeVIOPreset.json preset list and a Shift_JIS
 * replacement dictionary when their timestamps differ from the stored ones, then picks a style and
 * five voice values. It writes them to a temp JSON file and either sends that path to a running
 * player over local HTTP or starts the player with it. The rule list, dictionary and preset list
 * are static, so every manager instance shares them.
 */
using Speech;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using Yukarinette.Distribution.Plugin.Core;

namespace Yukarinette.Distribution.Plugin
{
    public class AI_MAKI_EN_Manager : VoiceroidManager, IDisposable
    {
        /// <summary>
        /// Match rules in file order; the first enabled rule that matches the text decides style
        /// and voice values, so earlier rows take priority.
        /// </summary>
        private static List<CSVDataList> judgeDataList = new List<CSVDataList>();
        /// <summary>
        /// Replacement pairs from the dictionary file; each key found in the text is replaced by
        /// its value before playback.
        /// </summary>
        static Dictionary<string, string> DicDataList = new Dictionary<string, string>();
        /// <summary>
        /// Preset entries from CeVIOPreset.json; each is cast to a JObject when styles are matched,
        /// and its Name field selects it.
        /// </summary>
        static List<object> ParamDataList = new List<object>();
        HttpClient netclient;
        /// <summary>
        /// Each timestamp holds the file time stored by the previous call; a file is re-read when
        /// its loaded flag is false or the fresh time differs from the stored one.
        /// </summary>
        DateTime dtUpdate = new DateTime();
        DateTime dtDicUpdate = new DateTime();
        DateTime dtJsonUpdate = new DateTime();
        bool CSVloaded = false, Dicloaded = false, Jsonloaded = false;
        /// <summary>
        /// Filled once per constructor call. It stays empty if the speech engine query throws, and
        /// the Where query before launching then leaves the choice to the host's bitness.
        /// </summary>
        private static SpeechEngineInfo[] LibraryNames = new SpeechEngineInfo[0];
        /// <summary>
        /// Holds the name given to the constructor, split at '/' into engine and library. With the
        /// plugin's Name "CeVIOAI/弦巻マキ (英)", Engine2 becomes "CeVIOAI" and Engine1 "弦巻マキ (英)";
        /// without a slash, reading the second part throws inside the playback try, so nothing
        /// plays and the error is logged.
        /// </summary>
        private string _LibraryName = "";
        /// <summary>
        /// Style chosen by an "@" utterance; while non-empty it takes the place of the configured
        /// style.
        /// </summary>
        private string State_VoiceStyle;

        /// <summary>
        /// Each setup step has its own try, so one failure does not stop the others; if the
        /// HttpClient cannot be built, netclient stays null.
        /// </summary>
        public AI_MAKI_EN_Manager(string voiceroidName) : base(voiceroidName)
        {
            _LibraryName = voiceroidName;

            YukarinetteLogger.Instance.Debug("start.");
            try
            {
                LibraryNames = SpeechController.GetAllSpeechEngine(true);
            }
            catch
            {

            }
            try
            {
                // HttpClient関連の初期化
                System.Net.ServicePointManager.Expect100Continue = false;
                // The ServicePointManager and AppContext settings apply to the whole process, not
                // just this plugin, and are set before the HttpClient below is created. The |=
                // adds TLS 1.2 and keeps any protocols already enabled.
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
                System.Net.ServicePointManager.DefaultConnectionLimit = 50;
                System.Net.ServicePointManager.MaxServicePoints = 50;
                AppContext.SetSwitch("System.Net.Http.UseSocketsHttpHandler", true);
                AppContext.SetSwitch("System.Net.Http.SocketsHttpHandler.Http2Support", true);
            }
            catch
            {

            }
            try
            {
                // ConnectionClose asks the server to close each connection after its reply, and
                // the 10-second timeout bounds how long a call to a running player can block.
                netclient = new HttpClient
                {
                    DefaultRequestHeaders = { ExpectContinue = false, ConnectionClose = true },
                    Timeout = new TimeSpan(0, 0, 10), // 10秒でタイムアウト
                };
            }
            catch
            {

            }

            YukarinetteLogger.Instance.Debug("end.");
        }

        /// <summary>
        /// Only the HttpClient is released; the static lists stay filled for other instances.
        /// </summary>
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
        /// <summary>
        /// Steps, in order: refresh rules, presets and dictionary; treat "@" text as a style switch
        /// and stop; choose style and values from config, "@" state and the first matching rule;
        /// apply dictionary replacements; write the request file and hand it to a player. Every
        /// stage catches its own exceptions and logs them, so a failing stage leaves the earlier
        /// results in place.
        /// </summary>
        protected override void SpeechControl(string text, ConfigData Data)
        {
            YukarinetteLogger.Instance.Debug("start. text=" + text);

            // 更新時間を確認
            DateTime dtPrevUpdate = dtUpdate;
            DateTime dtPrevDicUpdate = dtDicUpdate;
            DateTime dtPrevJsonUpdate = dtJsonUpdate;

            try
            {
                // 更新時間を確認して設定を再取得
                FileInfo finfo = new FileInfo(Data.CSVFile);
                try
                {
                    dtUpdate = finfo.LastWriteTime;
                }
                catch (Exception)
                {
                    // If the write time cannot be read, the creation time is used as the change
                    // marker instead.
                    dtUpdate = finfo.CreationTime;
                }
                if (!CSVloaded || (dtPrevUpdate.ToFileTime() != dtUpdate.ToFileTime()))
                {
                    // The list is cleared before reading, so a read failure leaves it empty rather
                    // than holding the old rules.
                    judgeDataList.Clear();
                    StreamReader reader = null;
                    try
                    {
                        dtUpdate = dtPrevUpdate; // 一旦戻す
                        reader = new StreamReader(Data.CSVFile, System.Text.Encoding.GetEncoding("Shift_JIS"));
                        while (!reader.EndOfStream)
                        {
                            // Quotes are stripped and the line is split on every comma, then
                            // padded to nine cells. For example, "完全,hello,happy,0.5" gives four
                            // cells, and the five added empty cells make the missing values fall
                            // back to their defaults.
                            List<string> list = reader.ReadLine().Replace("\"", "").Split(',').ToList();
                            // 足りない分の「カラム」を空白挿入
                            while (list.Count < 9)
                            {
                                list.Add("");
                            }
                            CSVDataList row = new CSVDataList();
                            // Rows need a mode cell and a keyword cell. A mode other than 完全
                            // (exact) or 一部 (partial) leaves RunMode 0, so the row is stored but
                            // never matches.
                            if (!string.IsNullOrEmpty(list[0]) && !string.IsNullOrEmpty(list[1]))
                            {
                                row.RunMode = 0;
                                if (list[0].Trim() == "完全")
                                {
                                    row.RunMode = 1;
                                }
                                if (list[0].Trim() == "一部")
                                {
                                    row.RunMode = 2;
                                }
                                // Only ASCII spaces are removed. A keyword of only spaces becomes
                                // empty and, in partial mode, matches every text.
                                list[1] = list[1].Replace(" ", "");
                                row.Keyword = list[1];
                                row.StyleMode = list[2];
                                // These defaults remain when a cell fails to parse, because a
                                // failed TryParse, which writes 0, puts them back. For example, an
                                // empty Speed cell keeps 1.0.
                                row.Pitch = 0.0f;
                                row.Speed = 1.0f;
                                row.Accent = 1.0f;
                                row.Volume = 1.0f;
                                row.Quality = 1.0f;
                                float.TryParse(list[3], out row.Pitch);
                                if (!float.TryParse(list[4], out row.Speed)) row.Speed = 1.0f;
                                if (!float.TryParse(list[5], out row.Accent)) row.Accent = 1.0f;
                                if (!float.TryParse(list[6], out row.Volume)) row.Volume = 1.0f;
                                if (!float.TryParse(list[7], out row.Quality)) row.Quality = 1.0f;
                                judgeDataList.Add(row);
                            }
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
                    // Marked as loaded even when reading failed, so the empty list stays in use
                    // until the timestamp check triggers another read.
                    CSVloaded = true;
                }

            }
            catch (Exception e)
            {
                YukarinetteLogger.Instance.Debug("[ERROR] CSV更新確認or読込失敗:" + e.Message);
            }

            try
            {
                // 同じフォルダにCEVIOPreset.jsonがあったら、読み込む
                string FullPath = Path.Combine(Path.GetDirectoryName(Environment.GetCommandLineArgs()[0]), "CeVIOPreset.json");
                FileInfo finfo = new FileInfo(FullPath);
                try
                {
                    dtJsonUpdate = finfo.LastWriteTime;
                }
                catch (Exception)
                {
                    dtJsonUpdate = finfo.CreationTime;
                }
                if (!Jsonloaded || (dtPrevJsonUpdate.ToFileTime() != dtJsonUpdate.ToFileTime()))
                {
                    try
                    {
                        // When the file is missing, the previous preset list is kept and the
                        // loaded flag is still set.
                        if (System.IO.File.Exists(FullPath))
                        {
                            using (var file = new StreamReader(FullPath, System.Text.Encoding.UTF8))
                            {
                                // A JSON "null" document gives null, which is replaced by an empty
                                // list so later loops need no null check.
                                ParamDataList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<object>>(file.ReadToEnd()) ?? new List<object>();
                            }
                        }
                    }
                    catch (Exception err)
                    {
                        Console.WriteLine("-------------------------------------");
                        Console.WriteLine("■エラー：" + err.Message);
                    }
                    Jsonloaded = true;
                }
            }
            catch (Exception e)
            {
                YukarinetteLogger.Instance.Debug("[ERROR] JSON更新確認or読込失敗:" + e.Message);
            }

            try
            {
                // 更新時間を確認して設定を再取得
                FileInfo finfo = new FileInfo(Data.DicFile);
                try
                {
                    dtDicUpdate = finfo.LastWriteTime;
                }
                catch (Exception)
                {
                    dtDicUpdate = finfo.CreationTime;
                }
                if (!Dicloaded || (dtPrevDicUpdate.ToFileTime() != dtDicUpdate.ToFileTime()))
                {
                    DicDataList.Clear();
                    StreamReader reader = null;
                    try
                    {
                        dtDicUpdate = dtPrevDicUpdate; // 一旦戻す
                        reader = new StreamReader(Data.DicFile, System.Text.Encoding.GetEncoding("Shift_JIS"));
                        while (!reader.EndOfStream)
                        {
                            // Each line is key,value; extra cells are ignored and a missing value
                            // becomes an empty replacement, which deletes the key from the text.
                            List<string> list = reader.ReadLine().Replace("\"", "").Split(',').ToList();
                            // 足りない分の「カラム」を空白挿入
                            while (list.Count < 2)
                            {
                                list.Add("");
                            }
                            if (list[0] != "")
                            {
                                // A repeated key takes the replacement of its later row.
                                DicDataList[list[0]] = list[1];
                            }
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

            string judgeText = text;
            // @マークで始まる発話はスタイル切り替えとして扱う
            if (judgeText.Length > 0 && judgeText.Substring(0, 1) == "@")
            {
                if (judgeText == "@")
                {
                    this.State_VoiceStyle = null;
                }
                else
                {
                    if (judgeText.Substring(judgeText.Length - 1, 1) == "。")
                    {
                        this.State_VoiceStyle = judgeText.Substring(1, judgeText.Length - 2);
                    }
                    else
                    {
                        this.State_VoiceStyle = judgeText.Substring(1, judgeText.Length - 1);
                    }
                }
                return;
            }

            // State_VoiceStyleは発生側
            // VoiceStyleは設定側
            string VoiceStyle = String.IsNullOrEmpty(this.State_VoiceStyle) ? Data.VoiceStyle : this.State_VoiceStyle;
            float Speed = Data.Speed;
            float Pitch = Data.Pitch;
            float Accent = Data.Accent;
            float Volume = Data.Volume;
            float Quality = Data.Quality;

            // Spaces are removed so the style can be compared with preset names, which are also
            // stripped of spaces.
            VoiceStyle = VoiceStyle?.Replace(" ", "");

            // 辞書とかのチェック実施
            int num = 0;
            try
            {
                lock (judgeDataList)
                {
                    foreach (CSVDataList csv in judgeDataList)
                    {
                        // num counts every row visited, skipped ones included, so the logged
                        // number is the row's position in the loaded list.
                        num++;
                        if (csv.RunMode == 0)
                        {
                            continue;
                        }
                        // Exact mode compares the whole untrimmed text with the keyword; partial
                        // mode matches the keyword anywhere in the text. A match copies the rule's
                        // style even when its style cell is empty.
                        if ((csv.RunMode == 1 && judgeText == csv.Keyword.TrimStart().TrimEnd()) ||
                            (csv.RunMode == 2 && judgeText.IndexOf(csv.Keyword) >= 0))
                        {
                            VoiceStyle = csv.StyleMode;
                            Speed = csv.Speed;
                            Pitch = csv.Pitch;
                            Accent = csv.Accent;
                            Volume = csv.Volume;
                            Quality = csv.Quality;
                            YukarinetteLogger.Instance.Debug("[INFO] 最終判断(" + num + "行): 認識文字＝" + text);
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                YukarinetteLogger.Instance.Debug("[ERROR] 条件判断失敗(" + num + "行):" + e.Message);
                judgeText = text;
            }

            // 辞書での変換を実施
            string[] engineAndLibrary = _LibraryName.Split('/');
            // Matching above used the text before replacement. Replacements run one after another,
            // so a later pair also sees the output of earlier ones.
            foreach (KeyValuePair<string, string> pair in DicDataList)
            {
                text = text.Replace(pair.Key, pair.Value);
            }
            // The suffix is added after replacement, so dictionary keys never alter it.
            text += Data.FixLastword;

            try
            {
                string temppath = System.IO.Path.GetTempFileName();
                var data = new Dictionary<string, object>();
                data["Speed"] = Speed;
                // Maps config pitch onto the player's scale: 1.0 becomes 0.0, 0.0 becomes -0.5 and
                // 2.0 becomes 0.5.
                data["Pitch"] = Pitch / 2.0f - 0.5f; // 0.0は、0.5のことだったぽ
                data["Accent"] = Accent;
                data["Volume"] = Volume;
                // Quality is halved, so the default 1.0 is sent as 0.5.
                data["Quality"] = Quality / 2.0f; // 1.0は、0.5のことだったぽ
                data["NoSettings"] = false;
                data["Text"] = text;
                data["Engine1"] = engineAndLibrary[1]; // γ,さとうささら,つくよみちゃん,東北イタコ;
                data["Engine2"] = engineAndLibrary[0]; // CeVIO_AI,CeVIO_Creative_Studio,AIVOICE_Editor,
                YukarinetteLogger.Instance.Debug("[INFO] Style=" + VoiceStyle);
                var dic_param = new Dictionary<string, object>();
                // Only the first preset whose space-stripped Name equals the style is used. Every
                // other field is parsed as an unsigned integer, so a "Joy":"80" entry becomes 80
                // and a negative or non-numeric value becomes 0. A preset without Name throws
                // here, which ends this call without playback.
                foreach (Newtonsoft.Json.Linq.JObject preset in ParamDataList)
                {
                    YukarinetteLogger.Instance.Debug("[INFO] check Style=" + ((string)preset["Name"]).Replace(" ", "").Trim() + " <> " + VoiceStyle);
                    if (((string)preset["Name"]).Replace(" ", "").Trim() == VoiceStyle?.Trim())
                    {
                        foreach (KeyValuePair<string, Newtonsoft.Json.Linq.JToken> keyValue in preset)
                        {
                            YukarinetteLogger.Instance.Debug("[INFO] Style OK.,");
                            uint value = 0;
                            uint.TryParse(keyValue.Value.ToString(), out value);
                            if (keyValue.Key != "Name")
                            {
                                dic_param[keyValue.Key] = value;
                            }
                        }
                        break;
                    }
                }
                // VoiceParam is serialized separately, so it appears in the request file as a JSON
                // string nested in the outer object; with no matching preset it is "{}".
                data["VoiceParam"] = Newtonsoft.Json.JsonConvert.SerializeObject(dic_param);
                using (StreamWriter writer = new StreamWriter(temppath, false, System.Text.Encoding.UTF8))
                {
                    writer.Write(Newtonsoft.Json.JsonConvert.SerializeObject(data));
                    writer.Close();
                }
                var playerFolder = "PE";
                var playerExe = "PlayEngine.exe";
                // The 64-bit player is chosen when the first engine entry matching both names
                // reports a 64-bit process, or when the host itself is 64-bit. The 32-bit player
                // is used only for a 32-bit host whose engine is missing from the list or not
                // 64-bit.
                var engine64 = LibraryNames.Where(item => item.EngineName == (string)data["Engine2"] && item.LibraryName == (string)data["Engine1"])
                    .Select(item => item.Is64BitProcess);
                if ((engine64.Count() > 0 && engine64.First()) // Raisに対応している、speechcontrollerの部品が取得できる場合
                    || Environment.Is64BitProcess)
                {
                    playerFolder = "PE64";
                    playerExe = "PlayEngine64.exe";
                }
                // A running player is reused through its local HTTP endpoint. The process name and
                // port follow the player chosen above: 35741 for 64-bit and 35740 otherwise.
                if (Process.GetProcessesByName(playerFolder == "PE64" ? "PlayEngine64" : "PlayEngine").Length != 0)
                {
                    using (var request = new HttpRequestMessage())
                    {
                        int port = playerFolder == "PE64" ? 35741 : 35740;
                        String baseurl = "http://127.0.0.1:" + port + "/api/play?file=";
                        // The temp file path is escaped so it travels intact as the file query
                        // value.
                        var url = string.Format(baseurl + "{0}", Uri.EscapeDataString(temppath));
                        request.Method = HttpMethod.Get;
                        request.RequestUri = new Uri(url);
                        // The call blocks until headers arrive or the 10-second timeout ends; the
                        // body is read and discarded, and the status code is not checked. Any
                        // error, including a null client, is caught below.
                        HttpResponseMessage response = netclient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false).GetAwaiter().GetResult();
                        response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                    }
                }
                else
                {
                    // The player is looked for in the PE or PE64 folder beside this plugin's
                    // assembly, with the temp path quoted so spaces stay in one argument. Its
                    // window is shown only in debug mode.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), playerFolder ?? "", playerExe ?? ""),
                        Arguments = "\"" + (temppath ?? "") + "\"",
                        CreateNoWindow = true,
                        UseShellExecute = true,
                        WorkingDirectory = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location),
                        WindowStyle = Data.DebugMode ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden,
                    });
                }
            }
            catch (Exception exception)
            {
                YukarinetteLogger.Instance.Debug("[ERROR] 実行失敗2：" + exception.Message);
            }

            YukarinetteLogger.Instance.Debug("end.");
        }
    }

    /// <summary>
    /// Host entry point. Loaded must run first, because every other member uses the config manager
    /// or manager created there.
    /// </summary>
    public class AI_MAKI_EN_Plugin : IYukarinetteInterface
    {

        private Core.ConfigManager mConfigManager;
        private Core.VoiceroidManager mVoiceroidManager;

        /// <summary>
        /// This name serves as the config section key and as the "engine/library" pair the manager
        /// splits.
        /// </summary>
        public override string Name { get { return "CeVIOAI/弦巻マキ (英)"; } }
        public override string GUID { get { return "66B17CC8-B9FB-43A4-969E-26C10CD83B3F"; } }

        public override void Loaded()
        {
            YukarinetteLogger.Instance.Debug("start.");

            //設定ファイルの読み込み
            mConfigManager = new Core.ConfigManager("AI_Maki_EN_Plugin.dll.config");
            // Settings are loaded under the plugin's Name and saved under the same Name in Closed.
            mConfigManager.Load(this.Name);


            // The manager's constructor queries the speech engines and sets process-wide network
            // settings, so this happens once per Loaded call.
            mVoiceroidManager = new AI_MAKI_EN_Manager(this.Name);

            YukarinetteLogger.Instance.Debug("end.");
        }
        public override void Closed()
        {
            YukarinetteLogger.Instance.Debug("start.");

            // Saves any values changed in the options window back under the same Name used in
            // Loaded.
            mConfigManager.Save(this.Name);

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
            // Called at every recognition start.
            mVoiceroidManager.Create();
            YukarinetteLogger.Instance.Debug("end.");
        }

        public override void SpeechRecognitionStop()
        {
            YukarinetteLogger.Instance.Debug("start.");
            // Stopping does nothing besides logging.
            YukarinetteLogger.Instance.Debug("end.");
        }

        public override void Speech(string text)
        {
            YukarinetteLogger.Instance.Debug("start.");
            // The config data is read at each call, so changes made in the options window apply to
            // the next utterance.
            mVoiceroidManager.Speech(text, mConfigManager.Data);
            YukarinetteLogger.Instance.Debug("end.");
        }
    }
}
