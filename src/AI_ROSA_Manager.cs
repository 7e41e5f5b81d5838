/*
 * Turns each recognized utterance into a speech job for an external playback engine. SpeechControl
 * first refreshes three sources: a Shift_JIS rule CSV and a Shift_JIS replacement dictionary, both
 * named in the configuration, and a CeVIOPreset.json file beside the host executable. Text that
 * starts with "@" only sets or clears a fixed voice style. Other text takes its style and
 * parameters from the configuration, the fixed style and the first matching rule, has dictionary
 * replacements applied, and is written as JSON to a temp file. That file's path is then passed to
 * a running PlayEngine process over local HTTP, or to a newly started one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Yukarinette;

namespace Yukarinette.Distribution.Plugin
{
    /// <summary>
    /// The rule list, dictionary and presets are static fields, so every instance shares them. The
    /// load flags, file timestamps and fixed style belong to each instance.
    /// </summary>
    public class AI_ROSA_Manager : Core.VoiceroidManager, IDisposable
    {
        /// <summary>
        /// Rules from the CSV, kept in file order. Matching stops at the first hit, so earlier rows
        /// take priority.
        /// </summary>
        static List<Core.CSVDataList> judgeDataList = new List<Core.CSVDataList>();
        /// <summary>
        /// Maps a source word to its replacement. A repeated key takes the replacement of its later
        /// row.
        /// </summary>
        static Dictionary<String, String> DicDataList = new Dictionary<String, String>();
        /// <summary>
        /// Presets from CeVIOPreset.json, each used as a JSON object with a Name and numeric
        /// values. If the file is missing or fails to parse, the previous contents are kept.
        /// </summary>
        static List<object> ParamDataList = new List<object>();
        /// <summary>
        /// Stays empty if the engine query throws. The 64-bit lookup later then follows the host's
        /// bitness alone.
        /// </summary>
        private static global::Speech.SpeechEngineInfo[] LibraryNames = new global::Speech.SpeechEngineInfo[0];
        /// <summary>
        /// Engine and library name joined by '/'. It is split when each job is built, and a name
        /// without '/' makes that build throw, so nothing is spoken.
        /// </summary>
        private String _LibraryName = "";
        /// <summary>
        /// Used only to reach an engine that is already running. It stays null if creation fails,
        /// and that path then throws and is logged.
        /// </summary>
        private System.Net.Http.HttpClient netclient = null;

        /// <summary>
        /// Every setup step swallows its own exceptions, so construction does not fail on them.
        /// </summary>
        public AI_ROSA_Manager(String voiceroidName)
            : base(voiceroidName)
        {
            _LibraryName = voiceroidName;
            YukarinetteLogger.Instance.Debug("start.");
            try
            {
                LibraryNames = global::Speech.SpeechController.GetAllSpeechEngine(true);
            }
            catch { }
            try
            {
                // These ServicePointManager and AppContext settings apply to the whole process,
                // not just this plugin.
                System.Net.ServicePointManager.Expect100Continue = false;
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
                System.Net.ServicePointManager.DefaultConnectionLimit = 50;
                System.Net.ServicePointManager.MaxServicePoints = 50;
                AppContext.SetSwitch("System.Net.Http.UseSocketsHttpHandler", true);
                AppContext.SetSwitch("System.Net.Http.SocketsHttpHandler.Http2Support", true);
            }
            catch { }
            try
            {
                netclient = new System.Net.Http.HttpClient();
                netclient.DefaultRequestHeaders.ExpectContinue = false;
                // ConnectionClose asks for a new connection on each request. The 10-second timeout
                // limits how long a speech call can block on a running engine.
                netclient.DefaultRequestHeaders.ConnectionClose = true;
                netclient.Timeout = new TimeSpan(0, 0, 10);
            }
            catch { }
            YukarinetteLogger.Instance.Debug("end.");
        }

        /// <summary>
        /// Each flag forces the first load of its source even when the timestamps compare equal.
        /// </summary>
        bool CSVloaded = false;
        bool Dicloaded = false;
        bool Jsonloaded = false;
        public void Dispose()
        {
            try
            {
                netclient?.Dispose();
            }
            catch { }
        }

        /// <summary>
        /// Tick zero makes the first comparison differ from any real file time.
        /// </summary>
        DateTime dtUpdate = new DateTime(0);
        DateTime dtDicUpdate = new DateTime(0);
        DateTime dtJsonUpdate = new DateTime(0);

        /// <summary>
        /// Style fixed by an "@" command. Null or empty means the configured or rule style is used.
        /// </summary>
        String State_VoiceStyle = null;

        /// <summary>
        /// Takes the recognized text and the current configuration, refreshes the sources, then
        /// either handles an "@" command or builds and dispatches one speech job. Errors in each
        /// stage are logged rather than thrown.
        /// </summary>
        protected override void SpeechControl(String text, Core.ConfigData Data)
        {
            YukarinetteLogger.Instance.Debug("start. text=" + text);

            {
                // prev holds the stored time. The rule list is rebuilt on the first load or when
                // it differs from the file's current time.
                var prev = dtUpdate;
                try
                {
                    FileInfo fi = new FileInfo(Data.CSVFile);
                    try { dtUpdate = fi.LastWriteTime; } catch (Exception ex) { dtUpdate = fi.CreationTime; }
                    if (CSVloaded == false || prev.ToFileTime() != dtUpdate.ToFileTime())
                    {
                        judgeDataList.Clear();
                        StreamReader CSVFile = null;
                        try
                        {
                            // The stored time is set back to prev before reading, so the next call
                            // compares against this older value, not the time just read.
                            dtUpdate = prev;
                            CSVFile = new StreamReader(Data.CSVFile, Encoding.GetEncoding("Shift_JIS"));
                            while (CSVFile.EndOfStream == false)
                            {
                                // Quotes are stripped before splitting, so a field cannot hold a
                                // comma. Padding to nine fields makes indexes 0 to 8 safe: the row
                                // 完全,おはよう,元気 gains six empty fields.
                                List<String> tempSTR = CSVFile.ReadLine().Replace("\"", "").Split(',').ToList();
                                while (tempSTR.Count < 9)
                                {
                                    tempSTR.Add("");
                                }
                                Core.CSVDataList tempcsv = new Core.CSVDataList();
                                // Rows with an empty first or second field are dropped. A mode
                                // other than 完全 or 一部 keeps RunMode 0, and such rows are never
                                // matched later.
                                if ((String.IsNullOrEmpty(tempSTR[0]) == false) && (String.IsNullOrEmpty(tempSTR[1]) == false))
                                {
                                    tempcsv.RunMode = 0; //通常
                                    if (tempSTR[0].Trim() == "完全") { tempcsv.RunMode = 1; }; //完全一致
                                    if (tempSTR[0].Trim() == "一部") { tempcsv.RunMode = 2; }; //一部一致
                                    // Spaces are removed from the keyword but not from the
                                    // recognized text it is compared with.
                                    tempSTR[1] = tempSTR[1].Replace(" ", "");
                                    tempcsv.Keyword = tempSTR[1];
                                    tempcsv.StyleMode = tempSTR[2];
                                    tempcsv.Pitch = 0.0F;
                                    tempcsv.Speed = 1.0F;
                                    tempcsv.Accent = 1.0F;
                                    tempcsv.Volume = 1.0F;
                                    tempcsv.Quality = 1.0F;
                                    // When a field does not parse, TryParse sets the value to 0,
                                    // and the default written just above is put back.
                                    float.TryParse(tempSTR[3], out tempcsv.Pitch);
                                    if (!float.TryParse(tempSTR[4], out tempcsv.Speed)) { tempcsv.Speed = 1.0F; }
                                    if (!float.TryParse(tempSTR[5], out tempcsv.Accent)) { tempcsv.Accent = 1.0F; }
                                    if (!float.TryParse(tempSTR[6], out tempcsv.Volume)) { tempcsv.Volume = 1.0F; }
                                    if (!float.TryParse(tempSTR[7], out tempcsv.Quality)) { tempcsv.Quality = 1.0F; }
                                    judgeDataList.Add(tempcsv);
                                }
                            }
                            YukarinetteLogger.Instance.Debug("[info]ファイルを読み込みました" + text);
                        }
                        catch (Exception ex)
                        {
                            YukarinetteLogger.Instance.Debug("[ERROR] ファイル読み込み失敗 " + ex.Message);
                        }
                        finally
                        {
                            if (CSVFile != null) { CSVFile.Close(); }
                        }
                        // Set even when reading failed, which leaves the list empty or partly
                        // filled.
                        CSVloaded = true; //読込済みにしとく
                    }
                }
                catch (Exception ex) { YukarinetteLogger.Instance.Debug("[ERROR] CSV更新確認or読込失敗:" + ex.Message); }
            }
            //JSON
            {
                try
                {
                    // The preset file is sought in the host executable's folder, not through the
                    // configured paths.
                    var jsonPath = Path.Combine(Path.GetDirectoryName(Environment.GetCommandLineArgs()[0]), "CeVIOPreset.json");
                    FileInfo fi = new FileInfo(jsonPath);
                    var prev = dtJsonUpdate;
                    try { dtJsonUpdate = fi.LastWriteTime; } catch (Exception ex) { dtJsonUpdate = fi.CreationTime; }
                    // The stored time is not reset here, so after the first load the presets are
                    // reread only when the file time changes.
                    if (Jsonloaded == false || prev.ToFileTime() != dtJsonUpdate.ToFileTime())
                    {
                        try
                        {
                            if (File.Exists(jsonPath))
                            {
                                using (StreamReader sr = new StreamReader(jsonPath, Encoding.UTF8))
                                {
                                    // A JSON null gives an empty list. Objects become JObject
                                    // elements, which the preset lookup depends on.
                                    ParamDataList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<object>>(sr.ReadToEnd()) ?? new List<object>();
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Errors in this step go to the console, not to the logger.
                            Console.WriteLine("-------------------------------------");
                            Console.WriteLine("■エラー：" + ex.Message);
                        }
                        Jsonloaded = true; //読込済みにしとく
                    }
                }
                catch (Exception ex) { YukarinetteLogger.Instance.Debug("[ERROR] JSON更新確認or読込失敗:" + ex.Message); }
            }
            //DIC
            {
                try
                {
                    FileInfo fi = new FileInfo(Data.DicFile);
                    var prev = dtDicUpdate;
                    try { dtDicUpdate = fi.LastWriteTime; } catch (Exception ex) { dtDicUpdate = fi.CreationTime; }
                    if (Dicloaded == false || prev.ToFileTime() != dtDicUpdate.ToFileTime())
                    {
                        DicDataList.Clear();
                        StreamReader DicFile = null;
                        try
                        {
                            // As with the rules, the stored time is set back to prev before the
                            // file is read.
                            dtDicUpdate = prev;
                            DicFile = new StreamReader(Data.DicFile, Encoding.GetEncoding("Shift_JIS"));
                            while (DicFile.EndOfStream == false)
                            {
                                // Each row is source,replacement. A row with one field maps its
                                // word to an empty string, which removes the word from the text.
                                List<String> tempSTR = DicFile.ReadLine().Replace("\"", "").Split(',').ToList();
                                while (tempSTR.Count < 2)
                                {
                                    tempSTR.Add("");
                                }
                                if (tempSTR[0] != "") { DicDataList[tempSTR[0]] = tempSTR[1]; }
                            }
                            YukarinetteLogger.Instance.Debug("[info]ファイルを読み込みました" + text);
                        }
                        catch (Exception ex)
                        {
                            YukarinetteLogger.Instance.Debug("[ERROR] ファイル読み込み失敗 " + ex.Message);
                        }
                        finally
                        {
                            if (DicFile != null) { DicFile.Close(); }
                        }
                        Dicloaded = true; //読込済みにしとく
                    }
                }
                catch (Exception ex) { YukarinetteLogger.Instance.Debug("[ERROR] Dic更新確認or読込失敗:" + ex.Message); }
            }

            // Rules are matched against the text as recognized, before any dictionary replacement.
            var judgeText = text;
            if ((judgeText.Length > 0) && (judgeText.Substring(0, 1) == "@"))
            {
                //コマンドのみの場合は固定解除
                if (judgeText == "@")
                {
                    // A lone "@" clears the fixed style and nothing is spoken.
                    State_VoiceStyle = null;
                    return;
                }
                //@の場合は、固定する。
                if (judgeText.Substring(judgeText.Length - 1, 1) == "。")
                {
                    // The trailing 。 is dropped along with the @: "@happy。" fixes "happy", and
                    // "@。" gives an empty string, which later counts as no fixed style.
                    State_VoiceStyle = judgeText.Substring(1, judgeText.Length - 2);
                    return;
                }
                else
                {
                    // Example: "@calm" fixes "calm". The command text itself is never spoken.
                    State_VoiceStyle = judgeText.Substring(1, judgeText.Length - 1);
                    return;
                }
            }
            else { 
                // The fixed style wins over the configured one. A matching rule later replaces the
                // style and all five numeric values together.
                var VoiceStyle = String.IsNullOrEmpty(State_VoiceStyle) ? Data.VoiceStyle : State_VoiceStyle;
                var SPEED = Data.Speed;
                var PITCH = Data.Pitch;
                var ACCENT = Data.Accent;
                var VOLUME = Data.Volume;
                var QUALITY = Data.Quality;

                VoiceStyle = VoiceStyle?.Replace(" ", "");

                int rownum = 0;
                try
                {
                    lock (judgeDataList)
                    {
                        foreach (var element in judgeDataList)
                        {
                            rownum++;
                            // RunMode 0 rows are skipped. Mode 1 needs the whole text to equal the
                            // keyword, and mode 2 needs the keyword anywhere in it, so おはよう in
                            // mode 2 matches おはようございます.
                            if (element.RunMode != 0)
                            {
                                //完全か一部かをチェック
                                if ((element.RunMode == 1) && (judgeText == element.Keyword.TrimStart().TrimEnd())
                                    || (element.RunMode == 2) && (judgeText.IndexOf(element.Keyword) >= 0))
                                {
                                    VoiceStyle = element.StyleMode;
                                    SPEED = element.Speed;
                                    PITCH = element.Pitch;
                                    ACCENT = element.Accent;
                                    VOLUME = element.Volume;
                                    QUALITY = element.Quality;
                                    YukarinetteLogger.Instance.Debug("[INFO] 最終判断(" + rownum + "行): 認識文字＝" + text);
                                    break;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex) { YukarinetteLogger.Instance.Debug("[ERROR] 条件判断失敗(" + rownum + "行):" + ex.Message); judgeText = text; }
                {
                    // Replacements run in the dictionary's enumeration order, each on the result
                    // of the one before, so a later entry can change text that an earlier entry
                    // produced.
                    foreach (KeyValuePair<String, String> entry in DicDataList)
                    {
                        text = text.Replace(entry.Key, entry.Value);
                    }
                    if (Data.FixEnglish == true) { text = Core.RomaConvert.RomaToHira(text); }
                    // The suffix is added after all conversions, so neither rules nor the
                    // dictionary see it.
                    text = text + Data.FixLastword; //末尾調整
                    String[] engineAndLibrary = _LibraryName.Split('/');

                    try
                    {
                        // GetTempFileName creates an empty file with a unique name. It is
                        // overwritten below, its path is the job handed to the engine, and it is
                        // not deleted here.
                        var filepath = System.IO.Path.GetTempFileName();
                        Dictionary<String, object> data = new Dictionary<String, object>();
                        data["Speed"] = SPEED;
                        // Pitch is halved and shifted, so 1.0 becomes 0.0 and the CSV default 0.0
                        // becomes -0.5. Quality is only halved, so 1.0 becomes 0.5.
                        data["Pitch"] = PITCH / 2f - 0.5f;
                        data["Accent"] = ACCENT;
                        data["Volume"] = VOLUME;
                        data["Quality"] = QUALITY / 2f;
                        data["NoSettings"] = false;
                        data["Text"] = text;
                        // For the name CeVIOAI/ROSA, Engine1 is ROSA and Engine2 is CeVIOAI.
                        data["Engine1"] = engineAndLibrary[1];
                        data["Engine2"] = engineAndLibrary[0];
                        YukarinetteLogger.Instance.Debug("[INFO] Style=" + VoiceStyle);
                        {
                            Dictionary<String, object> voiceParam = new Dictionary<String, object>();
                            // Each element is cast to JObject. An element of another kind throws,
                            // and the outer catch ends this utterance.
                            foreach (JObject preset in ParamDataList)
                            {
                                YukarinetteLogger.Instance.Debug("[INFO] check Style=" + ((String)preset["Name"]).Replace(" ", "").Trim() + " <> " + VoiceStyle);
                                // VoiceStyle is null when neither the configuration nor a rule
                                // gives a style. No preset then matches.
                                if (((String)preset["Name"]).Replace(" ", "").Trim() == VoiceStyle?.Trim())
                                {
                                    foreach (var pair in preset)
                                    {
                                        YukarinetteLogger.Instance.Debug("[INFO] Style OK.,");
                                        uint valNum = 0;
                                        // A value that is not an unsigned integer becomes 0: "50"
                                        // gives 50, while "0.5" or "-1" gives 0.
                                        uint.TryParse(pair.Value.ToString(), out valNum);
                                        if (pair.Key != "Name")
                                        {
                                            voiceParam[pair.Key] = valNum;
                                        }
                                    }
                                    // Only the first preset with a matching name is used.
                                    break;
                                }
                            }
                            // The parameters are serialized and nested in the job as a string,
                            // which is "{}" when no preset matched.
                            data["VoiceParam"] = Newtonsoft.Json.JsonConvert.SerializeObject(voiceParam);
                        }

                        // Encoding.UTF8 makes the writer put a byte order mark before the JSON.
                        using (var writer = new StreamWriter(filepath, false, Encoding.UTF8))
                        {
                            writer.Write(Newtonsoft.Json.JsonConvert.SerializeObject(data));
                            writer.Close();
                        }
                        {
                            String foldername = "PE";
                            String filename = "PlayEngine.exe";
                            // True only when an engine entry with these names exists and reports a
                            // 64-bit process. A 64-bit host selects the 64-bit engine either way.
                            bool Is64 = LibraryNames.Where(item => item.EngineName == (String)data["Engine2"] && item.LibraryName == (String)data["Engine1"]).Select(item => item.Is64BitProcess).Count() > 0
                                    && LibraryNames.Where(item => item.EngineName == (String)data["Engine2"] && item.LibraryName == (String)data["Engine1"]).Select(item => item.Is64BitProcess).First();
                            if (Is64 || System.Environment.Is64BitProcess)
                            {
                                foldername = "PE64";
                                filename = "PlayEngine64.exe";
                            }
                            // A running engine is reached over HTTP on a local port: 35741 for the
                            // 64-bit engine and 35740 for the 32-bit one. Otherwise a new engine
                            // process is started with the job path as its argument.
                            if (System.Diagnostics.Process.GetProcessesByName(foldername == "PE64" ? "PlayEngine64":"PlayEngine").Count() > 0) {
                                int PortNum = foldername == "PE64" ? 35741:35740;
                                using (var request = new System.Net.Http.HttpRequestMessage())
                                {
                                    // The temp path is escaped so it travels as a single query
                                    // value.
                                    string URL = $"http://127.0.0.1:{PortNum}/api/play?file={Uri.EscapeDataString(filepath)}";
                                    request.Method = System.Net.Http.HttpMethod.Get;
                                    request.RequestUri = new Uri(URL);
                                    // Blocks until the response body is read or the timeout
                                    // throws. The body is discarded.
                                    netclient.SendAsync(request
                                            , System.Net.Http.HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false).GetAwaiter().GetResult()
                                        .Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                                }
                            }
                            else
                            {
                                // The executable is taken from the PE or PE64 folder beside this
                                // assembly. Its window stays hidden unless DebugMode is on.
                                var playinfo = new System.Diagnostics.ProcessStartInfo()
                                {
                                    FileName = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), foldername, filename),
                                    Arguments = "\"" + filepath + "\"",
                                    CreateNoWindow = true,
                                    UseShellExecute = true,
                                    WorkingDirectory = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location),
                                    WindowStyle = Data.DebugMode ? System.Diagnostics.ProcessWindowStyle.Normal : System.Diagnostics.ProcessWindowStyle.Hidden
                                };
                                // The process is not waited on, so this call returns while the
                                // engine is still running.
                                System.Diagnostics.Process.Start(playinfo);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        YukarinetteLogger.Instance.Debug("[ERROR] 実行失敗2：" + ex.Message);
                    }
                }
            }
            YukarinetteLogger.Instance.Debug("end.");
            return;
        }
    }
}
