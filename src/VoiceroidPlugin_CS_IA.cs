/*
 * Receives recognized text from the host and speaks it through an external PlayEngine helper
 * process. CS_IA_Plugin maps the host callbacks onto a ConfigManager and a CS_IA_Manager, and
 * Loaded must run first because every other callback uses the fields it sets. The manager's
 * SpeechControl reloads a rule CSV, a preset JSON and a dictionary CSV when their file times
 * differ from the ones it saw last. It then handles "@" style lines, picks the first matching
 * rule, rewrites the text and writes the request as JSON to a temp file. A running helper receives
 * that file's path over local HTTP; otherwise a new helper is started with the path as its
 * argument.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Yukarinette.Distribution.Plugin.Core;
using System.Text;
using System.Net.Http;
using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net;

namespace Yukarinette.Distribution.Plugin
{
    public class CS_IA_Plugin : IYukarinetteInterface
    {
        /// <summary>
        /// Set only in Loaded, so Closed, Setting and Speech throw NullReferenceException if the
        /// host calls them before Loaded.
        /// </summary>
        private ConfigManager mConfigManager;
        /// <summary>
        /// Typed as the base class but holds a CS_IA_Manager, so Create and Speech calls go through
        /// the base type.
        /// </summary>
        private VoiceroidManager mVoiceroidManager;

        /// <summary>
        /// Serves as the config section key for Load and Save, as the options window arguments, and
        /// as the voice name given to the manager, which later splits it at '/' into engine and
        /// library.
        /// </summary>
        public override string Name
        {
            get
            {
                return "CeVIO/IA";
            }
        }

        public override string GUID
        {
            get
            {
                return "3F04161C-42A1-44BB-92CB-3AE450FBB9F9";
            }
        }

        /// <summary>
        /// Loads the config section named by Name before building the manager, so settings are
        /// available to the first Speech call.
        /// </summary>
        public override void Loaded()
        {
            YukarinetteLogger.Instance.Debug("start.");

            mConfigManager = new ConfigManager("CS_IA_Plugin.dll.config");
            mConfigManager.Load(Name);
            mVoiceroidManager = new CS_IA_Manager(Name);

            YukarinetteLogger.Instance.Debug("end.");
        }

        public override void Closed()
        {
            YukarinetteLogger.Instance.Debug("start.");

            // Saves under the same section key that Loaded read from.
            mConfigManager.Save(Name);

            YukarinetteLogger.Instance.Debug("end.");
        }

        public override void Setting()
        {
            YukarinetteLogger.Instance.Debug("start.");

            // Hands over the same ConfigManager whose Data is read on every Speech call.
            OptionWindow.Show(mConfigManager,Name,Name);

            YukarinetteLogger.Instance.Debug("end.");
        }

        public override void SpeechRecognitionStart()
        {
            YukarinetteLogger.Instance.Debug("start.");

            // Runs at every recognition start; stopping only logs and does not undo this.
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
            // Reads mConfigManager.Data afresh on each utterance rather than caching it at load
            // time.
            mVoiceroidManager.Speech(text, mConfigManager.Data);
            YukarinetteLogger.Instance.Debug("end.");
        }
    }

    /// <summary>
    /// Turns one recognized phrase into a request file for the helper and delivers it, reloading
    /// its rule, preset and dictionary files along the way.
    /// </summary>
    public class CS_IA_Manager : Core.VoiceroidManager, IDisposable
    {
        /// <summary>
        /// These lists are static and shared by every instance, while the loaded flags below belong
        /// to each instance, so a new instance clears and refills the shared lists on its first
        /// call.
        /// </summary>
        static List<CSVDataList> judgeDataList = new List<CSVDataList>();
        static Dictionary<string,string> DicDataList = new Dictionary<string, string>();
        static List<object> ParamDataList = new List<object>();
        /// <summary>
        /// Overwritten by each constructor; stays empty if listing engines throws, in which case
        /// bitness falls back to the host process alone.
        /// </summary>
        static Speech.SpeechEngineInfo[] LibraryNames = new Speech.SpeechEngineInfo[0];
        /// <summary>
        /// Holds the voice name, e.g. "CeVIO/IA", split later into engine and library.
        /// </summary>
        string _LibraryName = "";
        /// <summary>
        /// Last-seen file times for the CSV, dictionary and JSON files; DateTime(0) is only a
        /// starting value, since the flags below force the first load anyway.
        /// </summary>
        System.DateTime dtUpdate = new DateTime(0);
        System.DateTime dtDicUpdate = new DateTime(0);
        System.DateTime dtJsonUpdate = new DateTime(0);
        HttpClient netclient;
        /// <summary>
        /// False until the first load attempt, which forces a read whatever the timestamps say.
        /// </summary>
        bool CSVloaded = false;
        bool Dicloaded = false;
        bool Jsonloaded = false;
        /// <summary>
        /// Style set by an "@" line; it persists across calls until a bare "@" clears it.
        /// </summary>
        string State_VoiceStyle;

        public CS_IA_Manager(string voiceroidName) : base(voiceroidName)
        {
            _LibraryName = voiceroidName;
            YukarinetteLogger.Instance.Debug("start.");
            try
            {
                // When no engines can be listed, LibraryNames stays empty.
                LibraryNames = global::Speech.SpeechController.GetAllSpeechEngine(true);
            }
            catch
            {
            }

            try
            {
                // ServicePointManager and AppContext settings are process-wide, not limited to
                // this client; any failure here is ignored.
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
                // One client is reused for every play request; ConnectionClose closes the
                // connection after each one, and requests give up after 10 seconds.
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

        /// <summary>
        /// Releases only the HttpClient; the static lists stay filled.
        /// </summary>
        public void Dispose()
        {
            try { netclient?.Dispose(); } catch { }
        }

        protected override void SpeechControl(string text, ConfigData Data)
        {

            YukarinetteLogger.Instance.Debug("start. text=" + text);
            // Previous times are kept so they can be compared with the times read next.
            DateTime dtCSVOld = dtUpdate;
            DateTime dtDicOld = dtDicUpdate;
            DateTime dtJsonOld = dtJsonUpdate;

            // CSVの読込
            try
            {
                var FI = new FileInfo(Data.CSVFile);
                try
                {
                    dtUpdate = FI.LastWriteTime;
                }
                catch (Exception)
                {
                    dtUpdate = FI.CreationTime;
                }
                // Reloads when nothing has been loaded yet or the file time differs from the saved
                // one, e.g. after the CSV is saved again.
                if (!CSVloaded || (dtCSVOld.ToFileTime() != dtUpdate.ToFileTime()))
                {
                    judgeDataList.Clear();
                    StreamReader reader = null;
                    try
                    {
                        try
                        {
                            dtUpdate = dtCSVOld;
                            reader = new StreamReader(Data.CSVFile, Encoding.GetEncoding("Shift_JIS"));
                            while (!reader.EndOfStream)
                            {
                                // Quotes are stripped and fields split on commas, so a field
                                // cannot contain a comma; padding to 9 columns keeps indexes 0 to
                                // 7 valid on short lines.
                                List<string> list = reader.ReadLine().Replace("\"", "").Split(',').ToList<string>();
                                while (list.Count < 9)
                                {
                                    list.Add("");
                                }
                                CSVDataList row = new CSVDataList();
                                // Rows with an empty first or second column are dropped; "完全"
                                // gives RunMode 1 (exact match), "一部" gives 2 (contains), and
                                // anything else gives 0, which the matcher skips.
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
                                    // Only ASCII spaces are removed from the keyword.
                                    list[1] = list[1].Replace(" ", "");
                                    row.Keyword = list[1];
                                    row.StyleMode = list[2];
                                    row.Pitch = 0;
                                    row.Speed = 1;
                                    row.Accent = 1;
                                    row.Volume = 1;
                                    row.Quality = 1;
                                    // A failed TryParse leaves Pitch at 0, while the other four
                                    // fall back to 1; e.g. "1.2" gives 1.2 and an empty cell gives
                                    // 1.
                                    float.TryParse(list[3], out row.Pitch);
                                    if (!float.TryParse(list[4], out row.Speed)) row.Speed = 1;
                                    if (!float.TryParse(list[5], out row.Accent)) row.Accent = 1;
                                    if (!float.TryParse(list[6], out row.Volume)) row.Volume = 1;
                                    if (!float.TryParse(list[7], out row.Quality)) row.Quality = 1;
                                    judgeDataList.Add(row);
                                }
                            }
                            YukarinetteLogger.Instance.Debug("[info]ファイルを読み込みました" + text);
                        }
                        catch (Exception ex)
                        {
                            // CSVファイル読込失敗
                            YukarinetteLogger.Instance.Debug("[ERROR] ファイル読み込み失敗 " +ex.Message);
                        }
                    }
                    finally
                    {
                        if (reader != null)
                        {
                            reader.Close();
                        }
                    }
                    // Set even when reading failed, so the rule list stays empty until the file
                    // time next differs.
                    CSVloaded = true;
                }
            }
            catch (System.Exception ex)
            {
                YukarinetteLogger.Instance.Debug("[ERROR] CSV更新確認or読込失敗:"+ex.Message);
            }

            // presetのJSONデータ読込
            try
            {
                // Looks beside the host executable (command-line argument 0), not beside the
                // plugin DLL.
                string presetPath = Path.Combine(Path.GetDirectoryName(Environment.GetCommandLineArgs()[0]), "CeVIOPreset.json");
                var PFI = new FileInfo(presetPath);
                try
                {
                    dtJsonUpdate = PFI.LastWriteTime;
                }
                catch (Exception)
                {
                    dtJsonUpdate = PFI.CreationTime;
                }
                if (!Jsonloaded || dtJsonOld.ToFileTime() != dtJsonUpdate.ToFileTime())
                {
                    try
                    {
                        if (File.Exists(presetPath))
                        {
                            using (System.IO.StreamReader stream = new System.IO.StreamReader(presetPath, System.Text.Encoding.UTF8))
                            {
                                // Each JSON object becomes a JObject, which the preset loop later
                                // relies on; a null result becomes an empty list. If the file is
                                // missing, the previous presets are kept.
                                ParamDataList = JsonConvert.DeserializeObject<List<object>>(stream.ReadToEnd()) ?? new List<object>();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // This failure goes to the console, not the logger.
                        Console.WriteLine("-------------------------------------");
                        Console.WriteLine("■エラー：" + ex.Message);

                    }

                    Jsonloaded = true;
                }
            }
            catch (System.Exception ex)
            {
                YukarinetteLogger.Instance.Debug("[ERROR] JSON更新確認or読込失敗:" + ex.Message);
            }

            // 辞書ファイルの読込
            try
            {
                var DFI = new FileInfo(Data.DicFile);
                try
                {
                    dtDicUpdate = DFI.LastWriteTime;
                }
                catch (Exception)
                {
                    dtDicUpdate = DFI.CreationTime;
                }
                // Follows the same reload check as the CSV file.
                if (!Dicloaded || (dtDicOld.ToFileTime() != dtDicUpdate.ToFileTime()))
                {
                    DicDataList.Clear();
                    StreamReader reader = null;
                    try
                    {
                        try
                        {
                            dtDicUpdate = dtDicOld;
                            reader = new StreamReader(Data.DicFile, Encoding.GetEncoding("Shift_JIS"));
                            while (!reader.EndOfStream)
                            {
                                List<string> list = reader.ReadLine().Replace("\"", "").Split(',').ToList<string>();
                                while (list.Count < 2)
                                {
                                    list.Add("");
                                }
                                // A later line with the same key overwrites an earlier one, and a
                                // line with only a key maps it to "", which deletes that key from
                                // spoken text.
                                if (list[0]!="")
                                {
                                    DicDataList[list[0]] = list[1];
                                }
                            }
                            YukarinetteLogger.Instance.Debug("[info]ファイルを読み込みました" + text);
                        }
                        catch (Exception ex)
                        {
                            // 辞書ファイル読込失敗
                            YukarinetteLogger.Instance.Debug("[ERROR] ファイル読み込み失敗 " +ex.Message);
                        }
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
            catch (System.Exception ex)
            {
                YukarinetteLogger.Instance.Debug("[ERROR] Dic更新確認or読込失敗:" + ex.Message);
            }

            // 発声判断
            String HitStr = text;
            // A line starting with "@" only sets the style and is never spoken; e.g. "@ABC。"
            // stores "ABC", "@ABC" stores "ABC", and "@。" stores "", which counts as no style
            // below.
            if ((HitStr.Length > 0) && (HitStr.Substring(0, 1) == "@"))
            {
                // 発声スタイル指定行、更新して終わる
                if (HitStr == "@")
                {
                    State_VoiceStyle = null;
                } else {
                    if (HitStr.Substring(HitStr.Length - 1, 1) == "。") // 「。」入力に対応
                    {
                        State_VoiceStyle = HitStr.Substring(1, HitStr.Length-2);
                    }
                    else
                    {
                        State_VoiceStyle = HitStr.Substring(1, HitStr.Length -1);
                    }
                }
                // Returns before any dictionary, conversion or playback step.
                return;
            }

            // 発声判断
            string VoiceStyle = (string.IsNullOrEmpty(State_VoiceStyle)) ? Data.VoiceStyle : State_VoiceStyle;
            float Speed = Data.Speed;
            float Pitch = Data.Pitch;
            float Accent = Data.Accent;
            float Volume = Data.Volume;
            float Quality = Data.Quality;
            // Strips ASCII spaces so it compares the same way as preset names, which also have
            // spaces removed.
            VoiceStyle = VoiceStyle?.Replace(" ", "");
            int RuleCount = 0;
            try
            {
                // Locks the shared rule list.
                lock (judgeDataList)
                {
                    foreach (var item in judgeDataList)
                    {
                        RuleCount++;
                        if (item.RunMode == 0)
                        {
                            continue;
                        }
                        // Matching uses the raw recognized text, before dictionary replacements.
                        // Exact mode compares the whole text with the trimmed keyword, partial
                        // mode looks for the keyword anywhere, and break makes the first matching
                        // row win.
                        if (((item.RunMode == 1) && (HitStr == item.Keyword.TrimStart().TrimEnd())) ||
                            ((item.RunMode == 2) && (HitStr.IndexOf(item.Keyword) >= 0)))
                        {
                            // 判断文字列発見
                            VoiceStyle = item.StyleMode;
                            Speed = item.Speed;
                            Pitch = item.Pitch;
                            Accent = item.Accent;
                            Volume = item.Volume;
                            Quality = item.Quality;
                            YukarinetteLogger.Instance.Debug($"[INFO] 最終判断({RuleCount}行): 認識文字＝{text}");
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure the values chosen so far are kept and speaking continues.
                YukarinetteLogger.Instance.Debug($"[ERROR] 条件判断失敗({RuleCount}行):" + ex.Message);
                HitStr = text;
            }

            // 辞書
            foreach (KeyValuePair<string, string> item in DicDataList)
            {
                text = text.Replace(item.Key, item.Value);
            }

            // 英字→平仮名変換
            if (Data.FixEnglish)
            {
                text = RomaConvert.RomaToHira(text);
            }

            // 末尾文字
            text += Data.FixLastword;

            // "CeVIO/IA" splits into ["CeVIO", "IA"]: index 1 becomes Engine1 (library) and index
            // 0 becomes Engine2 (engine).
            string[] engineAndLibrary = _LibraryName.Split('/');

            // 発声
            try
            {
                // The request travels as a temp file whose path is given to the helper, not as an
                // HTTP body.
                String tempFile = System.IO.Path.GetTempFileName();
                Dictionary<string, object> data = new Dictionary<string, object>();
                data["Speed"] = Speed;
                // Pitch p is sent as p/2 - 0.5 (0 gives -0.5, 1 gives 0, 2 gives 0.5) and Quality
                // q as q/2 (1 gives 0.5).
                data["Pitch"] = (Pitch / 2.0f - 0.5f);
                data["Accent"] = Accent;
                data["Volume"] = Volume;
                data["Quality"] = (Quality / 2.0f);
                data["NoSettings"] = false;
                data["Text"] = text;
                data["Engine1"] = engineAndLibrary[1];
                data["Engine2"] = engineAndLibrary[0];

                Dictionary<string, object> voiceParam = new Dictionary<string, object>();
                YukarinetteLogger.Instance.Debug($"[INFO] Style={VoiceStyle}");
                // The first preset whose space-stripped Name equals the style supplies all its
                // other keys as uint; values that are not unsigned integers, such as "-5" or
                // "0.5", become 0.
                foreach (JObject preset in ParamDataList)
                {
                    YukarinetteLogger.Instance.Debug($"[INFO] check Style=" + ((string)preset["Name"]).Replace(" ", "").Trim() + " <> " + VoiceStyle);
                    if (((string)preset["Name"]).Replace(" ", "").Trim() == VoiceStyle?.Trim())
                    {
                        foreach (KeyValuePair<string, JToken> item in preset)
                        {
                            YukarinetteLogger.Instance.Debug($"[INFO] Style OK.,");
                            uint value = 0;
                            uint.TryParse(item.Value.ToString(), out value);
                            if (item.Key != "Name")
                            {
                                voiceParam[item.Key] = value;
                            }
                        }
                        break;
                    }
                }
                // VoiceParam is stored as a JSON string nested inside the outer JSON.
                data["VoiceParam"] = JsonConvert.SerializeObject(voiceParam);
                using (System.IO.StreamWriter streamWriter = new System.IO.StreamWriter(tempFile, false, System.Text.Encoding.UTF8))
                {
                    streamWriter.Write(JsonConvert.SerializeObject(data));
                    streamWriter.Close();
                }
                string sPath = "PE";
                string sExeName = "PlayEngine.exe";
                // Looks up whether the listed engine with the same engine and library names runs
                // as a 64-bit process.
                var is64Engines = LibraryNames
                    .Where(item => item.EngineName == (string)data["Engine2"] && item.LibraryName == (string)data["Engine1"])
                    .Select(item => item.Is64BitProcess);
                // && binds tighter than ||, so the 64-bit helper is chosen when the matching
                // engine is 64-bit or when the host itself is 64-bit.
                if (is64Engines.Count() > 0 && is64Engines.First() || Environment.Is64BitProcess) {
                    sPath = "PE64";
                    sExeName = "PlayEngine64.exe";
                }
                // The process name and port below follow the helper chosen above, so a helper
                // already running is looked for and reached by that.
                var processName = sPath == "PE64" ? "PlayEngine64" : "PlayEngine";
                // 起動中のものを取得する
                var processes = System.Diagnostics.Process.GetProcessesByName(processName);
                // A running helper is reached on port 35741 for the 64-bit one or 35740 otherwise,
                // with the escaped temp path as the file parameter; with none running, the
                // executable is started from the PE or PE64 folder beside the plugin.
                if (processes.Length > 0)
                {
                    int port = sPath == "PE64" ? 35741 : 35740;
                    var uriString = string.Format("http://127.0.0.1:{0}/api/play?file={1}", port, Uri.EscapeDataString(tempFile));
                    using (var msg = new HttpRequestMessage(HttpMethod.Get, new System.Uri(uriString)))
                    {
                        // Blocks until the response arrives or the 10-second timeout passes; the
                        // body is read and discarded, and the status is not checked.
                        var resp = netclient.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false).GetAwaiter().GetResult();
                        resp.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                    }
                }
                else
                {
                    // The temp path is quoted so paths with spaces stay one argument; the window
                    // is shown only in DebugMode.
                    Process.Start(new ProcessStartInfo
                    {
                        // ファイル名を連結して表示
                        FileName = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), sPath??"", sExeName??""),
                        Arguments = "\"" + (tempFile??"") + "\"",
                        CreateNoWindow = true, //コンソール・ウィンドウを開かない
                        UseShellExecute = true, // シェル機能を使用する
                        WorkingDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                        WindowStyle = Data.DebugMode ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden
                    });
                }
            }
            catch (Exception ex)
            {
                // Any failure while building, sending or launching is logged, and the phrase is
                // not spoken.
                YukarinetteLogger.Instance.Debug("[ERROR] 実行失敗2：" + ex.Message);
            }
            YukarinetteLogger.Instance.Debug("end.");
        }
    }
}
