/*
 * Turns a recognized phrase into a request to an external player helper that speaks it with
 * CeVIO-style settings. Each SpeechControl call first checks three shared tables and rereads them
 * when needed: keyword rules from Data.CSVFile, voice presets from CeVIOPreset.json beside the
 * host executable, and word replacements from Data.DicFile. It then handles "@" style commands and
 * takes settings from the first matching rule. Next it rewrites the text and writes all settings
 * as JSON to a temp file. Finally it either asks a running PlayEngine helper over local HTTP to
 * play that file or starts the helper with it. Every failure is logged and swallowed, so no
 * exception leaves SpeechControl.
 */
namespace Yukarinette.Distribution.Plugin
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Text;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using Speech;
    using Yukarinette.Distribution.Plugin.Core;
    using System.Diagnostics;
    using System.Reflection;

    #region サンプルCSVDataList

    /// <summary>
    /// Subclass of VoiceroidManager whose shown override is SpeechControl; Dispose releases the
    /// HttpClient created in the constructor.
    /// </summary>
    public class AI_ONE_Manager : VoiceroidManager, IDisposable
    {
        /// <summary>
        /// Rules from the CSV, kept in file order; static, so every instance shares and reloads the
        /// same list, and the first matching rule wins at speech time.
        /// </summary>
        static private List<CSVDataList> judgeDataList = new List<CSVDataList>();
        /// <summary>
        /// Replacement table from the dictionary CSV, key to value, applied to the spoken text
        /// after rule matching; static and shared by all instances.
        /// </summary>
        static private Dictionary<string, string> DicDataList = new Dictionary<string, string>();
        /// <summary>
        /// Preset objects parsed from CeVIOPreset.json; each is read through its Name string, and
        /// its other values become voice parameters.
        /// </summary>
        static private List<dynamic> ParamDataList = new List<dynamic>();
        /// <summary>
        /// Last seen write times of the rule CSV, dictionary CSV and preset JSON, compared with
        /// each file's current time to decide a reload; they start at zero ticks.
        /// </summary>
        private DateTime dtUpdate = new DateTime(0);
        private DateTime dtDicUpdate = new DateTime(0);
        private DateTime dtJsonUpdate = new DateTime(0);
        /// <summary>
        /// Engine list from SpeechController, used only to pick the 32 or 64 bit helper; static, so
        /// each new instance overwrites it.
        /// </summary>
        static private SpeechEngineInfo[] LibraryNames = new SpeechEngineInfo[0];
        /// <summary>
        /// Holds "engine/library", for example "CeVIOAI/ONE", which is split at '/' when the
        /// request is built.
        /// </summary>
        private string _LibraryName = "";
        private HttpClient netclient;
        /// <summary>
        /// These flags make the first call load each file even if its time matches the stored one.
        /// </summary>
        private bool CSVloaded = false;
        private bool Dicloaded = false;
        private bool Jsonloaded = false;
        /// <summary>
        /// Style set by an "@" command; it persists across calls until a lone "@" clears it, and it
        /// replaces Data.VoiceStyle while nonempty.
        /// </summary>
        private string State_VoiceStyle;

        // コンストラクタでは、この音声ライブラリに対応する音声ソフト名と、
        // 「CeVIO-AI」形式の音声ライブラリ名で親クラスを初期化する。
        public AI_ONE_Manager(string voiceroidName)
            : base(voiceroidName)
        {
            _LibraryName = voiceroidName;
            YukarinetteLogger.Instance.Debug("start.");
            try
            {
                // If this call fails, LibraryNames stays empty, and the engine lookup in
                // SpeechControl then follows this process's bitness alone.
                LibraryNames = SpeechController.GetAllSpeechEngine(true);
            }
            catch
            {

            }

            try
            {
                // ServicePointManager settings and AppContext switches are process-wide, so they
                // also apply to other HTTP code in the host process.
                System.Net.ServicePointManager.Expect100Continue = false;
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
                netclient = new HttpClient();
                netclient.DefaultRequestHeaders.ExpectContinue = false;
                // ConnectionClose asks for a fresh connection on each request, and the 10 second
                // timeout limits how long a play request can block SpeechControl.
                netclient.DefaultRequestHeaders.ConnectionClose = true;

                netclient.Timeout = new TimeSpan(0, 0, 10);
            }
            catch
            {
            }

            YukarinetteLogger.Instance.Debug("end.");
        }


        // 発話します。
        protected override void SpeechControl(string text, ConfigData Data)
        {
            YukarinetteLogger.Instance.Debug("start. text=" + text);
            // Times stored before this call; each file block compares the file's current write
            // time with these to decide whether to reread it.
            var oldTime = dtUpdate;
            var oldDicTime = dtDicUpdate;
            var oldJsonTime = dtJsonUpdate;
            string judgeText;

            try
            {
                var fileInfo = new FileInfo(Data.CSVFile);
                try
                {
                    dtUpdate = fileInfo.LastWriteTime;
                }
                catch (Exception)
                {
                    dtUpdate = fileInfo.CreationTime;
                }
                if (!CSVloaded || oldTime.ToFileTime() != dtUpdate.ToFileTime())
                {
                    // The list is cleared before reading, so a read error leaves it empty or
                    // partly filled while CSVloaded still becomes true.
                    judgeDataList.Clear();
                    StreamReader sr = null;
                    try
                    {
                        dtUpdate = oldTime;
                        // Rule and dictionary files are read as Shift_JIS; quotes are stripped and
                        // fields split on commas, so no field can contain a comma.
                        sr = new StreamReader(Data.CSVFile, Encoding.GetEncoding("Shift_JIS"));

                        while (!sr.EndOfStream)
                        {
                            var split = sr.ReadLine().Replace("\"", "").Split(',').ToList();
                            // Padding to 9 fields lets indexes 2 to 7 be read from short rows,
                            // with missing columns read as empty strings.
                            while (split.Count < 9)
                            {
                                split.Add("");
                            }
                            var rule = new CSVDataList();

                            // Rows with an empty mode or keyword are skipped. Column 0 sets the
                            // mode: "完全" gives 1 (whole text equals keyword), "一部" gives 2
                            // (keyword appears in text), and anything else gives 0, which the
                            // matcher skips.
                            if ((!string.IsNullOrEmpty(split[0]) && !string.IsNullOrEmpty(split[1])))
                            {
                                rule.RunMode = 0;
                                if (split[0].Trim() == "完全")
                                {
                                    rule.RunMode = 1;
                                }
                                if (split[0].Trim() == "一部")
                                {
                                    rule.RunMode = 2;
                                }

                                // Spaces are removed from the keyword. Example: the row
                                // 完全,おはよう,happy,1.5,1.2 gives mode 1, keyword おはよう, style happy,
                                // Pitch 1.5, Speed 1.2, and Accent, Volume and Quality 1.0.
                                split[1] = split[1].Replace(" ", "");
                                rule.Keyword = split[1];
                                rule.StyleMode = split[2];
                                // Pitch has no fallback after its TryParse below, so an empty or
                                // unparsable column 3 leaves it at 0; columns 4 to 7 fall back to
                                // 1.0.
                                rule.Pitch = 0;
                                rule.Speed = 1.0f;
                                rule.Accent = 1.0f;
                                rule.Volume = 1.0f;
                                rule.Quality = 1.0f;
                                // If TryParse fails it writes 0, and the default set above is put
                                // back, so an empty column gives 1.0.
                                float.TryParse(split[3], out rule.Pitch);
                                if (!float.TryParse(split[4], out rule.Speed)) rule.Speed = 1.0f;
                                if (!float.TryParse(split[5], out rule.Accent)) rule.Accent = 1.0f;
                                if (!float.TryParse(split[6], out rule.Volume)) rule.Volume = 1.0f;
                                if (!float.TryParse(split[7], out rule.Quality)) rule.Quality = 1.0f;

                                judgeDataList.Add(rule);
                            }
                        }

                        YukarinetteLogger.Instance.Debug("[info]ファイルを読み込みました" + text);
                    }
                    catch (Exception rex)
                    {
                        YukarinetteLogger.Instance.Debug("[ERROR] ファイル読み込み失敗 " + rex.Message);
                    }
                    finally
                    {
                        if (sr != null)
                        {
                            sr.Close();
                        }
                    }
                    CSVloaded = true;
                }
            }
            catch (Exception ex)
            {
                YukarinetteLogger.Instance.Debug("[ERROR] CSV更新確認or読込失敗:" + ex.Message);
            }

            try
            {
                // The preset file is looked for in the folder of the host executable, taken from
                // the first command-line argument, not beside the configured CSV files.
                var ParamFile = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Environment.GetCommandLineArgs()[0]), "CeVIOPreset.json");
                var fileInfo = new FileInfo(ParamFile);
                try
                {
                    dtJsonUpdate = fileInfo.LastWriteTime;
                }
                catch (Exception)
                {
                    dtJsonUpdate = fileInfo.CreationTime;
                }

                if (!Jsonloaded || oldJsonTime.ToFileTime() != dtJsonUpdate.ToFileTime())
                {
                    try
                    {
                        // A missing file keeps the previous presets, and a JSON null gives an
                        // empty list; parse errors go to the console rather than the plugin log,
                        // and Jsonloaded is still set.
                        if (System.IO.File.Exists(ParamFile))
                        {
                            using (StreamReader sr = new StreamReader(ParamFile, Encoding.UTF8))
                            {
                                ParamDataList = JsonConvert.DeserializeObject<List<dynamic>>(sr.ReadToEnd()) ?? new List<dynamic>();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("-------------------------------------");
                        Console.WriteLine("■エラー：" + ex.Message);
                    }
                    Jsonloaded = true;
                }
            }
            catch (Exception ex)
            {
                YukarinetteLogger.Instance.Debug("[ERROR] JSON更新確認or読込失敗:" + ex.Message);
            }



            try
            {
                var fileInfo = new FileInfo(Data.DicFile);
                try
                {
                    dtDicUpdate = fileInfo.LastWriteTime;
                }
                catch (Exception)
                {
                    dtDicUpdate = fileInfo.CreationTime;
                }
                if (!Dicloaded || oldDicTime.ToFileTime() != dtDicUpdate.ToFileTime())
                {
                    // Cleared first, so a failed read leaves an empty or partial dictionary.
                    DicDataList.Clear();
                    StreamReader sr = null;
                    try
                    {
                        dtDicUpdate = oldDicTime;
                        sr = new StreamReader(Data.DicFile, Encoding.GetEncoding("Shift_JIS"));

                        while (!sr.EndOfStream)
                        {
                            var split = sr.ReadLine().Replace("\"", "").Split(',').ToList();
                            while (split.Count < 2)
                            {
                                split.Add("");
                            }

                            // Rows need only a nonempty first field; a missing second field maps
                            // the key to an empty string, which deletes that word from the text.
                            if (split[0] != "")
                            {
                                // A repeated key takes the replacement of its later row.
                                DicDataList[split[0]] = split[1];
                            }
                        }

                        YukarinetteLogger.Instance.Debug("[info]ファイルを読み込みました" + text);
                    }
                    catch (Exception rex)
                    {
                        YukarinetteLogger.Instance.Debug("[ERROR] ファイル読み込み失敗 " + rex.Message);
                    }
                    finally
                    {
                        if (sr != null)
                        {
                            sr.Close();
                        }
                    }
                    Dicloaded = true;
                }
            }
            catch (Exception ex)
            {
                YukarinetteLogger.Instance.Debug("[ERROR] Dic更新確認or読込失敗:" + ex.Message);
            }

            judgeText = text;
            // Text starting with "@" is a style command and is never spoken. For example,
            // "@happy。" and "@happy" both store "happy", "@。" stores an empty style that falls
            // back to Data.VoiceStyle, and a lone "@" clears it.
            if (judgeText.Length > 0 && judgeText.Substring(0, 1) == "@")
            {
                if (judgeText == "@")
                {
                    State_VoiceStyle = null;
                    return;
                }
                if (judgeText.Substring(judgeText.Length - 1, 1) == "。")
                {
                    State_VoiceStyle = judgeText.Substring(1, judgeText.Length - 2);
                    return;
                }
                State_VoiceStyle = judgeText.Substring(1, judgeText.Length - 1);
                return;
            }

            // Defaults come from the configuration; a matching rule below replaces all six values
            // together, including the style, even over an "@" style.
            var l_VoiceStyle = string.IsNullOrEmpty(State_VoiceStyle) ? Data.VoiceStyle : State_VoiceStyle;
            var l_Speed = Data.Speed;
            var l_Pitch = Data.Pitch;
            var l_Accent = Data.Accent;
            var l_Volume = Data.Volume;
            var l_Quality = Data.Quality;
            l_VoiceStyle = l_VoiceStyle?.Replace(" ", "");

            var cnt = 0;
            try
            {
                lock (judgeDataList)
                {
                    foreach (var rule in judgeDataList)
                    {
                        cnt++;
                        if (rule.RunMode != 0)
                        {
                            // Mode 1 compares the whole recognized text with the keyword, and mode
                            // 2 looks for the keyword inside it; rules are tried in file order,
                            // and matching uses the text before dictionary replacement.
                            if ((rule.RunMode == 1 && judgeText == rule.Keyword.TrimStart().TrimEnd()) || (rule.RunMode == 2 && judgeText.IndexOf(rule.Keyword) >= 0))
                            {
                                l_VoiceStyle = rule.StyleMode;
                                l_Speed = rule.Speed;
                                l_Pitch = rule.Pitch;
                                l_Accent = rule.Accent;
                                l_Volume = rule.Volume;
                                l_Quality = rule.Quality;
                                YukarinetteLogger.Instance.Debug("[INFO] 最終判断(" + cnt.ToString() + "行): 認識文字＝" + text);
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                YukarinetteLogger.Instance.Debug("[ERROR] 条件判断失敗(" + cnt.ToString() + "行):" + ex.Message);
                judgeText = text;
            }

            // Replacements run in dictionary enumeration order over the whole text, so the output
            // of one replacement can be changed again by a later key.
            foreach (KeyValuePair<string, string> kv in DicDataList)
            {
                text = text.Replace(kv.Key, kv.Value);
            }
            if (Data.FixEnglish) text = RomaConvert.RomaToHira(text);
            text += Data.FixLastword;

            // For "CeVIOAI/ONE" this gives Engine2 "CeVIOAI" and Engine1 "ONE"; a name without '/'
            // makes index 1 throw, and the catch below logs it.
            var engineAndLibrary = _LibraryName.Split('/');
            try
            {
                // GetTempFileName creates an empty file that is then overwritten with the JSON
                // below.
                var tmpFile = System.IO.Path.GetTempFileName();

                var data = new Dictionary<string, object>();
                data["Speed"] = l_Speed;
                // Pitch is rescaled so that 1.0 becomes 0.0, 2.0 becomes 0.5 and 0 becomes -0.5;
                // Quality is halved, so 1.0 becomes 0.5; Speed, Accent and Volume pass through
                // unchanged.
                data["Pitch"] = (l_Pitch / 2) - 0.5f;
                data["Accent"] = l_Accent;
                data["Volume"] = l_Volume;
                data["Quality"] = l_Quality / 2;
                data["NoSettings"] = false;
                data["Text"] = text;
                data["Engine1"] = engineAndLibrary[1];
                data["Engine2"] = engineAndLibrary[0];
                YukarinetteLogger.Instance.Debug("[INFO] Style=" + l_VoiceStyle);
                var param = new Dictionary<string, object>();
                // The first preset whose Name, without spaces, equals the style supplies the
                // parameters; each other value is parsed as UInt32 and becomes 0 when that fails,
                // as with "-5" or "0.5".
                foreach (JObject preset in ParamDataList)
                {
                    YukarinetteLogger.Instance.Debug("[INFO] check Style=" + ((string)preset["Name"]).Replace(" ", "").Trim() + " <> " + l_VoiceStyle);
                    // If l_VoiceStyle is null, no preset matches.
                    if (((string)preset["Name"]).Replace(" ", "").Trim() == l_VoiceStyle?.Trim())
                    {
                        foreach (var kv in preset)
                        {
                            YukarinetteLogger.Instance.Debug("[INFO] Style OK.,");
                            UInt32 iValue = 0;
                            UInt32.TryParse(kv.Value.ToString(), out iValue);
                            if (kv.Key != "Name") param[kv.Key] = iValue;
                        }
                        break;
                    }
                }
                // VoiceParam holds the parameter object as a JSON string inside the outer JSON, so
                // it is encoded twice; with no matching preset it is "{}".
                data["VoiceParam"] = JsonConvert.SerializeObject(param);
                // Encoding.UTF8 writes a byte order mark at the start of the file.
                using (StreamWriter sw = new StreamWriter(tmpFile, false, Encoding.UTF8))
                {
                    sw.Write(JsonConvert.SerializeObject(data));
                    sw.Close();
                }
                
                var playerFolder = "PE";
                var playerExe = "PlayEngine.exe";
                // Bitness comes from any engine list entry whose engine and library names equal
                // Engine2 and Engine1.
                var l_Is64BitProcess = LibraryNames.Where(item => (item.EngineName == (data["Engine2"].ToString()) && item.LibraryName == (data["Engine1"].ToString()))).Select(item => item.Is64BitProcess);

                // The 64 bit helper is chosen when that entry says 64 bit or this process is 64
                // bit; the 32 bit helper is used only when both are false.
                if ((l_Is64BitProcess.Count() > 0 && l_Is64BitProcess.First()) || Environment.Is64BitProcess)
                {
                    playerFolder = "PE64";
                    playerExe = "PlayEngine64.exe";
                }
                // The running check and the port follow the helper chosen above.
                if (Process.GetProcessesByName(playerFolder == "PE64" ? "PlayEngine64" : "PlayEngine").Length > 0)
                {
                    using (var requestMessage = new HttpRequestMessage())
                    {
                        var port = playerFolder == "PE64" ? "35741" : "35740";
                        // The temp file path is passed escaped as a query value. The helper
                        // reads its settings and text from that file.
                        string requestUri = $"http://127.0.0.1:{port}/api/play?file={Uri.EscapeDataString(tmpFile)}";
                        requestMessage.Method = HttpMethod.Get;
                        requestMessage.RequestUri = new Uri(requestUri);

                        // Blocks the calling thread until the helper answers or the 10 second
                        // timeout expires; the response body is read and discarded.
                        var resMessage = netclient.SendAsync(requestMessage, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false).GetAwaiter().GetResult();
                        resMessage.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                    }
                }
                else
                {
                    // With no helper running, it is started from a subfolder of this plugin
                    // assembly's folder with the quoted temp file path as its only argument; its
                    // window is shown only in DebugMode.
                    Process.Start(new ProcessStartInfo()
                    {
                        FileName = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), playerFolder, playerExe), // 起動したいアプリケーション
                        Arguments = "\"" + tmpFile + "\"", // 引数 ＝ 一時ファイル名
                        CreateNoWindow = true, // コンソールウィンドウを開かない
                        UseShellExecute = true, //シェル機能を使用する
                        WorkingDirectory = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location),
                        WindowStyle = Data.DebugMode ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden,
                    });
                }
            }
            catch (Exception ex)
            {
                YukarinetteLogger.Instance.Debug("[ERROR] 実行失敗2：" + ex.Message);
            }

            YukarinetteLogger.Instance.Debug("end.");
        }

        /// <summary>
        /// Releases the HttpClient from the constructor, ignoring any error during disposal.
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
    }

    #endregion
}
