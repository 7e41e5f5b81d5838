/*
 * Turns each recognized phrase into a job for a separate playback helper process. On each call,
 * SpeechControl reloads three inputs when they have not been loaded yet or their file time has
 * changed: a Shift_JIS rule CSV that picks a voice style and five voice parameters by exact or
 * partial match, a UTF-8 JSON list of named style presets beside the host executable, and a
 * Shift_JIS word-replacement CSV. These are held in static fields shared by every instance. A
 * phrase starting with "@" only sets or clears a sticky style and is not spoken. Any other phrase
 * gets word replacements, optional romaji conversion and a suffix, and is written with its
 * parameters to a temporary JSON job file. That job goes over local HTTP to a 32- or 64-bit helper
 * that is already running, or a new helper is started with the file path.
 */
namespace Yukarinette.Distribution.Plugin
{
    using Speech;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Reflection;
    using System.Text;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    using Yukarinette.Distribution.Plugin.Core;

    using Path = System.IO.Path;
    using File = System.IO.File;
    using ProcessWindowStyle = System.Diagnostics.ProcessWindowStyle;
    using FileInfo = System.IO.FileInfo;
    using StreamReader = System.IO.StreamReader;
    using StreamWriter = System.IO.StreamWriter;

    public class CS_TAKAHASHI_Manager : VoiceroidManager, IDisposable
    {
        /// <summary>
        /// Rule rows in file order; matching takes the first row that fits, so an earlier row wins
        /// over any later row that also fits.
        /// </summary>
        private static List<CSVDataList> judgeDataList = new List<CSVDataList>();

        /// <summary>
        /// Word replacements. A duplicate key takes the replacement of its later row.
        /// </summary>
        private static Dictionary<string, string> DicDataList = new Dictionary<string, string>();

        /// <summary>
        /// Presets from CeVIOPreset.json; each element is cast to JObject and read by its "Name"
        /// key, so an element that is not a JSON object throws during lookup and the phrase is not
        /// sent.
        /// </summary>
        private static List<object> ParamDataList = new List<object>();

        /// <summary>
        /// Stays null if creation fails; sending to a running helper then throws, and the error is
        /// logged.
        /// </summary>
        private HttpClient netclient;

        /// <summary>
        /// Engine list used to decide between the 32- and 64-bit helper for the current engine and
        /// library.
        /// </summary>
        private static SpeechEngineInfo[] LibraryNames = new SpeechEngineInfo[0];

        /// <summary>
        /// Split at '/' into engine and library; with the plugin name "CeVIO/タカハシ" this gives
        /// Engine2 "CeVIO" and Engine1 "タカハシ". A name with no '/' makes the split too short, and
        /// every phrase fails with a logged error.
        /// </summary>
        private string _LibraryName = "";

        // 辞書・発声CSV (編集検知用)
        private bool CSVloaded;
        /// <summary>
        /// False until the first load attempt, so the first call reads each file whatever its
        /// timestamp.
        /// </summary>
        private bool Dicloaded;
        private bool Jsonloaded;

        /// <summary>
        /// File times from the previous call, compared as file times to detect edits.
        /// </summary>
        private DateTime dtUpdate = new DateTime(0L);
        private DateTime dtDicUpdate = new DateTime(0L);
        private DateTime dtJsonUpdate = new DateTime(0L);

        /**
         * コンストラクタです。
         */
        public CS_TAKAHASHI_Manager(String voiceroidName) : base(voiceroidName)
        {
            _LibraryName = voiceroidName;
            YukarinetteLogger.Instance.Debug("start.");
            try
            {
                // If this fails, LibraryNames stays empty and the 64-bit lookup in Speech follows
                // the host's bitness alone.
                LibraryNames = SpeechController.GetAllSpeechEngine(true);
            }
            catch { }
            try
            {
                // These settings are process-wide, so they affect every HTTP use in the host
                // process and not just this plugin.
                System.Net.ServicePointManager.Expect100Continue = false;
                System.Net.ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                System.Net.ServicePointManager.DefaultConnectionLimit = 50;
                System.Net.ServicePointManager.MaxServicePoints = 50;
                AppContext.SetSwitch("System.Net.Http.UseSocketsHttpHandler", true);
                AppContext.SetSwitch("System.Net.Http.SocketsHttpHandler.Http2Support", true);
            }
            catch { }
            try
            {
                netclient = new HttpClient();
                netclient.DefaultRequestHeaders.ExpectContinue = false;
                // Each request closes its connection, so every call to a helper opens a new local
                // connection; a request times out after 10 seconds.
                netclient.DefaultRequestHeaders.ConnectionClose = true;
                netclient.Timeout = new TimeSpan(0, 0, 10);
            }
            catch { }
            YukarinetteLogger.Instance.Debug("end.");
        }

        public void Dispose()
        {
            try { netclient?.Dispose(); } catch { }
        }


        /// <summary>
        /// Sticky style set by an "@" phrase; it overrides the configured style until a lone "@"
        /// clears it, and it is kept per instance.
        /// </summary>
        private string State_VoiceStyle = null;

        /**
         * <summary>VOICEROID制御処理です。</summary>
         */
        protected override void SpeechControl(String text, ConfigData Data)
        {
            YukarinetteLogger.Instance.Debug("start. text=" + text);
            // The previous times are captured before the checks below overwrite the fields,
            // because they are the values each file's current time is compared against.
            DateTime before = this.dtUpdate;
            DateTime beforeDic = this.dtDicUpdate;
            DateTime beforeJson = this.dtJsonUpdate;

            try
            {
                FileInfo csvFiles = new FileInfo(Data.CSVFile);
                try { dtUpdate = csvFiles.LastWriteTime; }
                catch (Exception) { dtUpdate = csvFiles.CreationTime; }
                if (!CSVloaded || before.ToFileTime() != dtUpdate.ToFileTime())
                {
                    // Cleared before reading, so a read failure leaves no rules and no phrase
                    // matches.
                    judgeDataList.Clear();
                    StreamReader streamReader = null;
                    try
                    {
                        //前回更新時刻を記憶
                        dtUpdate = (DateTime)before;
                        streamReader = new StreamReader(Data.CSVFile, Encoding.GetEncoding("Shift_JIS"));

                        while (!streamReader.EndOfStream)
                        {
                            // Quotes are removed and the line is split at every comma, so a quoted
                            // field containing a comma becomes two columns. Padding to nine
                            // columns keeps indexes 0 to 8 valid for short rows.
                            List<string> csvLine = streamReader.ReadLine().Replace("\"", "").Split(',').ToList();
                            while (csvLine.Count < 9) { csvLine.Add(""); }
                            CSVDataList cDatas = new CSVDataList();
                            // Rows without a mode or keyword are not loaded at all.
                            if (!string.IsNullOrEmpty(csvLine[0]) && !string.IsNullOrEmpty(csvLine[1]))
                            {
                                cDatas.RunMode = 0;
                                // Any mode text other than these two leaves RunMode 0; the row is
                                // kept but can never match.
                                if (csvLine[0].Trim() == "完全") { cDatas.RunMode = 1; }
                                if (csvLine[0].Trim() == "一部") { cDatas.RunMode = 2; }
                                // Only ASCII spaces are removed; full-width spaces stay in the
                                // keyword.
                                csvLine[1] = csvLine[1].Replace(" ", "");
                                cDatas.Keyword = csvLine[1];
                                cDatas.StyleMode = csvLine[2];
                                cDatas.Pitch = 0f;
                                cDatas.Speed = 1f;
                                cDatas.Accent = 1f;
                                cDatas.Volume = 1f;
                                cDatas.Quality = 1f;
                                // A failed TryParse writes 0, so the default set above is put
                                // back. A blank speed or volume column therefore gives 1.
                                float.TryParse(csvLine[3], out cDatas.Pitch);
                                if (!float.TryParse(csvLine[4], out cDatas.Speed)) { cDatas.Speed = 1f; }
                                if (!float.TryParse(csvLine[5], out cDatas.Accent)) { cDatas.Accent = 1f; }
                                if (!float.TryParse(csvLine[6], out cDatas.Volume)) { cDatas.Volume = 1f; }
                                if (!float.TryParse(csvLine[7], out cDatas.Quality)) { cDatas.Quality = 1f; }
                                judgeDataList.Add(cDatas);
                            }
                        }
                        YukarinetteLogger.Instance.Debug("[info]ファイルを読み込みました" + text);
                    }
                    catch (Exception ex) { YukarinetteLogger.Instance.Debug("[ERROR] ファイル読み込み失敗 " + ex.Message); }
                    finally { if (streamReader != null) streamReader.Close(); }
                    CSVloaded = true;
                }
            }
            catch (Exception ex) { YukarinetteLogger.Instance.Debug("[ERROR] CSV更新確認or読込失敗:" + ex.Message); }

            try
            {
                // The preset file is looked up in the host executable's folder, not the plugin's.
                String filename = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Environment.GetCommandLineArgs()[0]), "CeVIOPreset.json");
                FileInfo jsonFiles = new FileInfo(filename);
                try { dtJsonUpdate = jsonFiles.LastWriteTime; }
                catch (Exception) { dtJsonUpdate = jsonFiles.CreationTime; }
                if (!Jsonloaded || beforeJson.ToFileTime() != dtJsonUpdate.ToFileTime())
                {
                    try
                    {
                        // A missing file keeps the previous preset list, which starts empty.
                        if (File.Exists(filename))
                        {
                            using (StreamReader file = new StreamReader(filename, Encoding.UTF8))
                            {
                                ParamDataList = JsonConvert.DeserializeObject<List<object>>(file.ReadToEnd()) ?? new List<object>();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("-------------------------------------");
                        Console.WriteLine("■エラー：" + ex.Message);
                    }
                    // Set even after a parse error, so a broken file is not read again until its
                    // time changes.
                    Jsonloaded = true;
                }
            }
            catch (Exception ex) { YukarinetteLogger.Instance.Debug("[ERROR] JSON更新確認or読込失敗:" + ex.Message); }

            try
            {
                FileInfo dicFiles = new FileInfo(Data.DicFile);
                try { dtDicUpdate = dicFiles.LastWriteTime; }
                catch (Exception) { dtDicUpdate = dicFiles.CreationTime; }
                if (!Dicloaded || beforeDic.ToFileTime() != dtDicUpdate.ToFileTime())
                {
                    DicDataList.Clear();
                    StreamReader csvReader = null;
                    try
                    {
                        //前回更新時刻を記憶
                        dtDicUpdate = (DateTime)beforeDic;
                        csvReader = new StreamReader(Data.DicFile, Encoding.GetEncoding("Shift_JIS"));

                        while (!csvReader.EndOfStream)
                        {
                            List<string> csvLine = csvReader.ReadLine().Replace("\"", "").Split(',').ToList();
                            while (csvLine.Count < 2) { csvLine.Add(""); }
                            // Rows with an empty first column are skipped. A row with no second
                            // column maps its word to "", which deletes that word from the spoken
                            // text.
                            if (csvLine[0] != "")
                            {
                                DicDataList[csvLine[0]] = csvLine[1];
                            }
                        }
                        YukarinetteLogger.Instance.Debug("[info]ファイルを読み込みました" + text);
                    }
                    catch (Exception ex) { YukarinetteLogger.Instance.Debug("[ERROR] ファイル読み込み失敗 " + ex.Message); }
                    finally { if (csvReader != null) csvReader.Close(); }
                    Dicloaded = true;
                }
            }
            catch (Exception ex) { YukarinetteLogger.Instance.Debug("[ERROR] Dic更新確認or読込失敗:" + ex.Message); }

            string judgeText = text;

            // A lone "@" clears the sticky style, "@怒り。" stores "怒り" with its final 。 removed, and
            // "@怒り" stores "怒り". "@。" stores "", which counts as no sticky style.
            if (judgeText.Length > 0 && judgeText.Substring(0, 1) == "@")
            {
                if (judgeText == "@")
                {
                    State_VoiceStyle = null;
                    return;
                }
                else if (judgeText.Substring(judgeText.Length - 1, 1) == "。")
                {
                    State_VoiceStyle = judgeText.Substring(1, judgeText.Length - 2);
                }
                else
                {
                    State_VoiceStyle = judgeText.Substring(1, judgeText.Length - 1);
                }
                return;
            }


            // An empty sticky style falls back to the configured style.
            string VoiceStyle = string.IsNullOrEmpty(State_VoiceStyle) ? Data.VoiceStyle : State_VoiceStyle;
            float speed = Data.Speed;
            float pitch = Data.Pitch;
            float accent = Data.Accent;
            float volume = Data.Volume;
            float quality = Data.Quality;

            VoiceStyle = VoiceStyle?.Replace(" ", "");

            // Counts loaded rows examined, so the logged number is a position among loaded rules,
            // not a line of the file.
            int linenum = 0;
            try
            {
                lock(judgeDataList)
                {
                    foreach (CSVDataList judgeData in judgeDataList)
                    {
                        linenum++;
                        if (judgeData.RunMode != 0)
                        {
                            // Mode 1 needs the whole phrase to equal the keyword; mode 2 needs it
                            // anywhere in the phrase. Keywords have spaces removed but the phrase
                            // does not, so a keyword cannot match across a space. With rows 一部
                            // "おはよう" then 完全 "おはようございます", the phrase "おはようございます" takes the first
                            // row.
                            if ((judgeData.RunMode == 1 && judgeText == judgeData.Keyword.TrimStart().TrimEnd())
                                    || (judgeData.RunMode == 2 && judgeText.IndexOf(judgeData.Keyword) >= 0))
                            {
                                // マッチする場合はVOICEROID読上げのパラメータを差し替え
                                VoiceStyle = judgeData.StyleMode;
                                speed = judgeData.Speed;
                                pitch = judgeData.Pitch;
                                accent = judgeData.Accent;
                                volume = judgeData.Volume;
                                quality = judgeData.Quality;
                                YukarinetteLogger.Instance.Debug("[INFO] 最終判断(" + linenum.ToString() + "行): 認識文字＝" + text);
                                // 条件を満たした場合はCSVの条件判断のループを解除
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                YukarinetteLogger.Instance.Debug("[ERROR] 条件判断失敗(" + linenum.ToString() + "行):" + ex.Message);
                judgeText = text;
            }

            // Replacements run after matching, so rules see the raw phrase. Each pair works on the
            // result of the previous one, so a replacement's output can itself be replaced by a
            // later key.
            foreach (KeyValuePair<string, string> pair in DicDataList)
            {
                text = text.Replace(pair.Key, pair.Value);
            }

            if (Data.FixEnglish)
            {
                // 名前の途中にAやiが来ると発声してしまうため、ローマ字->ひらがなへ変換しておく
                text = RomaConvert.RomaToHira(text);
            }
            // The suffix is added after romaji conversion and is not converted.
            text = text + Data.FixLastword;

            string[] engineAndLibrary = _LibraryName.Split('/');
            try
            {
                // Creates an empty temporary file and returns its path; the job JSON is written
                // into it below.
                var jobFilePath = Path.GetTempFileName();

                
                var data = new Dictionary<string, object>();
                data["Speed"] = speed;
                // Pitch is mapped by x / 2 - 0.5 (0 gives -0.5, 1 gives 0, 2 gives 0.5) and
                // quality by x / 2 (1 gives 0.5); speed, accent and volume pass through unchanged.
                data["Pitch"] = pitch / 2f - 0.5f;
                data["Accent"] = accent;
                data["Volume"] = volume;
                data["Quality"] = quality / 2f;
                data["NoSettings"] = false;
                data["Text"] = text;
                data["Engine1"] = engineAndLibrary[1];
                data["Engine2"] = engineAndLibrary[0];

                YukarinetteLogger.Instance.Debug("[INFO] Style=" + VoiceStyle);
                var stylejson = new Dictionary<string, object>();
                // Preset names are compared with spaces removed and trimmed. Only the first
                // matching preset is used, and its "Name" key is not copied.
                foreach (JObject preset in ParamDataList)
                {
                    YukarinetteLogger.Instance.Debug("[INFO] check Style=" + ((string)preset["Name"]).Replace(" ", "").Trim() + " <> " + VoiceStyle);
                    if (  ((string)preset["Name"]).Replace(" ", "").Trim() == VoiceStyle?.Trim())
                    {
                        foreach (var pair in preset)
                        {
                            YukarinetteLogger.Instance.Debug("[INFO] Style OK.,");
                            uint value = 0;
                            // Values that do not parse as an unsigned integer, such as "-1" or
                            // "0.5", become 0.
                            uint.TryParse(pair.Value.ToString(), out value);
                            if (pair.Key != "Name")
                            {
                                stylejson[pair.Key] = value;
                            }
                        }
                        break;
                    }
                }
                // VoiceParam is a JSON string inside the job JSON, not a nested object; it is "{}"
                // when no preset matched.
                data["VoiceParam"] = JsonConvert.SerializeObject(stylejson);

                // The file is written and closed before the helper is contacted, so the helper
                // reads a complete job.
                using (var writer = new StreamWriter(jobFilePath, false, Encoding.UTF8))
                {
                    writer.Write(JsonConvert.SerializeObject(data));
                    writer.Close();
                }

                var prefix = "PE";
                var fname = "PlayEngine.exe";
                var is64Engines = LibraryNames.Where(item => item.EngineName == (string)data["Engine2"] && item.LibraryName == (string)data["Engine1"]).Select(item => item.Is64BitProcess);
                // A 64-bit host always uses the 64-bit helper; a 32-bit host uses it only when the
                // first matching engine entry says so.
                if ((is64Engines.Count() > 0 && is64Engines.First()) || Environment.Is64BitProcess)
                {
                    prefix = "PE64";
                    fname = "PlayEngine64.exe";
                }


                // If a helper is already running, it is reached over HTTP instead of starting a
                // new process. The process name and port follow the helper chosen above: 35741
                // for 64-bit, 35740 for 32-bit.
                Process[] processes = Process.GetProcessesByName(prefix == "PE64" ? "PlayEngine64" : "PlayEngine");
                if (processes.Length > 0)
                {
                    using (var message = new HttpRequestMessage())
                    {
                        var port = (prefix == "PE64" ? 35741 : 35740);
                        // The job path is escaped into the query string so that spaces and
                        // backslashes survive.
                        var url = string.Format("http://127.0.0.1:{0}/api/play?file={1}", port, Uri.EscapeDataString(jobFilePath));
                        message.Method = HttpMethod.Get;
                        message.RequestUri = new Uri(url);
                        // Blocks until the reply arrives; the body is read and discarded and the
                        // status is not checked. A timeout throws and is logged.
                        var response = netclient.SendAsync(message, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false).GetAwaiter().GetResult();
                        response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                    }
                }
                else
                {

                    // The helper is started from the PE or PE64 folder next to this DLL, with the
                    // job file path as its only argument.
                    ProcessStartInfo procInfo = new ProcessStartInfo(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), prefix ?? "", fname ?? ""), "\"" + (jobFilePath ?? "") + "\"");
                    // With UseShellExecute true, CreateNoWindow is ignored; WindowStyle alone
                    // decides visibility: a normal window in debug mode, hidden otherwise.
                    procInfo.CreateNoWindow = true;
                    procInfo.UseShellExecute = true; // 必須
                    procInfo.WorkingDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    procInfo.WindowStyle = (Data.DebugMode ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden);
                    // Returns without waiting for the helper to play or exit.
                    Process.Start(procInfo);
                }
            }
            catch (Exception er)
            {
                YukarinetteLogger.Instance.Debug("[ERROR] 実行失敗2：" + er.Message);
            }


            YukarinetteLogger.Instance.Debug("end.");
        }
    }
}
