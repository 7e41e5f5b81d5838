/*
 * Turns each recognized phrase into a playback request for an external speech engine player. On
 * every call SpeechControl checks three files by write time: a Shift_JIS rule CSV, a Shift_JIS
 * replacement dictionary and a JSON preset list. It rereads a file on the first call or when the
 * times differ, and keeps the results in static fields shared by every instance. It then handles
 * '@' style commands, lets the first matching CSV rule override the configured style and numbers,
 * and applies dictionary replacements. The text, engine names, parameters and the matching
 * preset's values go as JSON into a temp file, which is handed to a running player over local HTTP
 * or to a newly started player process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Speech;
using Yukarinette.Distribution.Plugin.Core;

namespace Yukarinette.Distribution.Plugin
{
    public class CS_TSUZUMI_Manager : VoiceroidManager, IDisposable
    {
        /// <summary>
        /// Rule rows from the CSV in file order; matching stops at the first row that fits, so
        /// earlier rows take precedence. Static, so every instance shares it and it is rebuilt
        /// whenever any instance reloads the file.
        /// </summary>
        private static List<CSVDataList> judgeDataList = new List<CSVDataList>();
        /// <summary>
        /// Replacement pairs from the dictionary file: the key is the text to find and the value is
        /// its replacement, applied to each phrase before synthesis.
        /// </summary>
        private static Dictionary<string, string> DicDataList = new Dictionary<string, string>();
        /// <summary>
        /// Parsed entries of CeVIOPreset.json, each expected to be a JSON object with a Name and
        /// numeric settings; the previous list is kept when the file is absent.
        /// </summary>
        private static List<object> ParamDataList = new List<object>();  //プリセットリスト
        /// <summary>
        /// Engines reported by SpeechController, used only to decide whether the chosen engine
        /// needs the 64-bit player.
        /// </summary>
        private static SpeechEngineInfo[] LibraryNames = new SpeechEngineInfo[0];
        /// <summary>
        /// Plugin display name in engine/library form, split on '/' for every phrase.
        /// </summary>
        private string _LibraryName = "";
        /// <summary>
        /// Shared client for requests to an already running player; created once in the constructor
        /// and released in Dispose.
        /// </summary>
        private HttpClient netclient;

        /// <summary>
        /// Each flag stays false until its file's first load attempt, which forces that first load
        /// even when the stored timestamp happens to match.
        /// </summary>
        private bool CSVloaded = false, Dicloaded = false, Jsonloaded = false;
        /// <summary>
        /// Timestamps compared by ToFileTime against each file's current write time; they start at
        /// tick zero.
        /// </summary>
        private DateTime dtUpdate = new DateTime(0);
        private DateTime dtDicUpdate = new DateTime(0);
        private DateTime dtJsonUpdate = new DateTime(0);
        /// <summary>
        /// Style set by an '@' command; while non-empty it replaces the configured style for later
        /// phrases, until a bare '@' clears it.
        /// </summary>
        private string State_VoiceStyle;

        /// <summary>
        /// Stores the name, queries the engine list and sets up networking; each step swallows its
        /// own errors, so construction does not fail on them.
        /// </summary>
        public CS_TSUZUMI_Manager(string voiceroidName) : base(voiceroidName)
        {
            _LibraryName = voiceroidName;
            YukarinetteLogger.Instance.Debug("start.");
            try
            {
                // Engine list query failures are swallowed, leaving LibraryNames empty; the 64-bit
                // check later then follows the host's bitness alone.
                LibraryNames = SpeechController.GetAllSpeechEngine(true);
            }
            catch
            {
            }
            try
            {
                // ServicePointManager settings are process-wide, so they also apply to other HTTP
                // users in the host: no 100-Continue wait, TLS 1.2 added to the allowed protocols,
                // and up to 50 connections.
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
                this.netclient = new HttpClient();     // process a packetを繰り返し使用した場合にポート数が枯渇する問題を回避すべく、使いまわしを想定
                // Each request skips 100-Continue, asks for the connection to be closed, and waits
                // at most 10 seconds.
                this.netclient.DefaultRequestHeaders.ExpectContinue = false;
                this.netclient.DefaultRequestHeaders.ConnectionClose = true;
                this.netclient.Timeout = new TimeSpan(0, 0, 10);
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
                // The null check covers a constructor that failed before creating the client.
                this.netclient?.Dispose();
            }
            catch { };
        }
        /// <summary>
        /// Called for each recognized phrase with the current settings; runs the reload, command,
        /// matching and playback steps in that order, logging and continuing past most failures.
        /// </summary>
        protected override void SpeechControl(string text, ConfigData Data)
        {
            YukarinetteLogger.Instance.Debug("start. text=" + text);

            // Previous timestamps are captured before the checks overwrite the fields, so each
            // check compares the old value against the current one.
            DateTime dtTemp = this.dtUpdate;
            DateTime dtDicTemp = this.dtDicUpdate;
            DateTime dtJsonTemp = this.dtJsonUpdate;

            //CSV読み込み
            try
            {
                FileInfo fi = new FileInfo(Data.CSVFile);
                try
                {
                    this.dtUpdate = fi.LastWriteTime;        // 読み込み更新日時の取得
                }
                catch (Exception)
                {
                    this.dtUpdate = fi.CreationTime;        // 最終書き込み読み取り不可ならシステム記録の作成時間を代用
                }
                if (!this.CSVloaded || dtTemp.ToFileTime() != this.dtUpdate.ToFileTime())       // 初回か、ファイルが更新された場合
                {
                    // The list is emptied before reading, so a read error leaves no rules rather
                    // than stale ones.
                    judgeDataList.Clear();
                    StreamReader sr = null;
                    try
                    {
                        this.dtUpdate = dtTemp;         // 読み取り確定
                        // Each line is split on every comma after all double quotes are removed,
                        // so a quoted field cannot itself contain a comma.
                        sr = new StreamReader(Data.CSVFile, Encoding.GetEncoding("Shift_JIS"));
                        while (sr.EndOfStream == false)
                        {
                            string line = sr.ReadLine();
                            List<string> values = (line.Replace("\"", "")).Split(',').ToList();
                            // Padding to nine cells lets short rows index any column up to 8
                            // without range errors; missing cells become empty strings.
                            while (values.Count < 9)
                            {
                                values.Add("");
                            }
                            CSVDataList CSVData = new CSVDataList();
                            // A row needs both a mode cell and a keyword, or it is skipped. The
                            // mode is 1 for 完全 (whole-text match), 2 for 一部 (substring match), and
                            // 0 for anything else, which is stored but never matches.
                            if (!string.IsNullOrEmpty(values[0]) && !string.IsNullOrEmpty(values[1]))
                            {
                                CSVData.RunMode = 0;
                                if (values[0].Trim() == "完全")
                                {
                                    CSVData.RunMode = 1;
                                }
                                if (values[0].Trim() == "一部")
                                {
                                    CSVData.RunMode = 2;
                                }
                                // Spaces are removed from the keyword, so a keyword written 'a b'
                                // is matched as 'ab'.
                                values[1] = values[1].Replace(" ", "");
                                CSVData.Keyword = values[1];
                                CSVData.StyleMode = (values[2]);
                                // Defaults when a cell is blank: pitch 0, the rest 1. The column
                                // order is mode, keyword, style, pitch, speed, accent, volume,
                                // quality.
                                CSVData.Pitch = 0;
                                CSVData.Speed = 1;
                                CSVData.Accent = 1;
                                CSVData.Volume = 1;
                                CSVData.Quality = 1;
                                // If TryParse fails it writes 0, and the default set above is put
                                // back, so a blank or bad speed cell stays 1.
                                float.TryParse(values[3], out CSVData.Pitch);
                                if (!float.TryParse(values[4], out CSVData.Speed)) CSVData.Speed = 1;
                                if (!float.TryParse(values[5], out CSVData.Accent)) CSVData.Accent = 1;
                                if (!float.TryParse(values[6], out CSVData.Volume)) CSVData.Volume = 1;
                                if (!float.TryParse(values[7], out CSVData.Quality)) CSVData.Quality = 1;
                                judgeDataList.Add(CSVData);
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
                        if (sr != null)
                        {
                            sr.Close();
                        }
                    }
                    this.CSVloaded = true;
                }
            }
            catch (Exception ex)
            {
                YukarinetteLogger.Instance.Debug("[ERROR] CSV更新確認or読込失敗:" + ex.Message);
            }

            try
            {
                // The preset file is looked up beside the host executable (the first command-line
                // argument), not beside this plugin's assembly.
                string PresetFileName = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Environment.GetCommandLineArgs()[0]), "CeVIOPreset.json");

                FileInfo fi = new FileInfo(PresetFileName);
                try
                {
                    this.dtJsonUpdate = fi.LastWriteTime;        // 読み込み更新日時の取得
                }
                catch (Exception)
                {
                    this.dtJsonUpdate = fi.CreationTime;        // 最終書き込み読み取り不可ならシステム記録の作成時間を代用
                }
                if (!this.Jsonloaded || dtJsonTemp.ToFileTime() != this.dtJsonUpdate.ToFileTime())       // 初回か、ファイルが更新された場合
                {
                    try
                    {
                        // JSONファイルが存在する場合、そこから設定を読み込み
                        if (File.Exists(PresetFileName))
                        {
                            using (var reader = new StreamReader(PresetFileName, Encoding.UTF8))
                            {
                                // A JSON null yields an empty list.
                                ParamDataList = JsonConvert.DeserializeObject<List<object>>(reader.ReadToEnd()) ?? new List<object>();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Console.WriteLine("-------------------------------------");
                        System.Console.WriteLine("■エラー：" + ex.Message);
                    }
                    // Set even after a parse error, which is only written to the console, so the
                    // same file is not parsed again until its write time changes.
                    this.Jsonloaded = true;
                }
            }
            catch (Exception ex)
            {
                YukarinetteLogger.Instance.Debug("[ERROR] JSON更新確認or読込失敗:" + ex.Message);
            }

            //辞書読み込み
            try
            {
                FileInfo fi = new FileInfo(Data.DicFile);
                try
                {
                    this.dtDicUpdate = fi.LastWriteTime;        // 読み込み更新日時の取得
                }
                catch (Exception)
                {
                    this.dtDicUpdate = fi.CreationTime;        // 最終書き込み読み取り不可ならシステム記録の作成時間を代用
                }
                if (!this.Dicloaded || dtDicTemp.ToFileTime() != this.dtDicUpdate.ToFileTime())       // 初回か、ファイルが更新された場合
                {
                    // Emptied before reading, so a failed read leaves no replacements.
                    DicDataList.Clear();
                    StreamReader sr = null;
                    try
                    {
                        this.dtDicUpdate = dtDicTemp;       // 読み取り確定
                        sr = new StreamReader(Data.DicFile, Encoding.GetEncoding("Shift_JIS"));
                        while (sr.EndOfStream == false)
                        {
                            string line = sr.ReadLine();
                            // Only the first two cells are used. Padding maps a line without a
                            // comma to an empty value, so a line holding just 'abc' deletes every
                            // 'abc' from the text.
                            List<string> values = (line.Replace("\"", "")).Split(',').ToList();
                            while (values.Count < 2)
                            {
                                values.Add("");
                            }
                            if (values[0] != "")
                            {
                                // A repeated key takes the replacement of its later row.
                                DicDataList[values[0]] = values[1];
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
                        if (sr != null)
                        {
                            sr.Close();
                        }
                    }
                    this.Dicloaded = true;
                }
            }
            catch (Exception ex)
            {
                YukarinetteLogger.Instance.Debug("[ERROR] Dic更新確認or読込失敗:" + ex.Message);
            }

            // Text starting with '@' is a style command and ends the call without speaking. For
            // example, '@Happy。' stores 'Happy' with the trailing 。 dropped, '@Happy' also stores
            // 'Happy', and '@。' stores an empty string, which falls back to the configured style.
            string judgeText = text;
            if (judgeText.Length > 0 && judgeText.Substring(0, 1) == "@")
            {
                if (judgeText == "@") //単体指定の場合は解除
                {
                    this.State_VoiceStyle = null;
                    return;
                }
                if (judgeText.Substring(judgeText.Length - 1, 1) == "。")
                {
                    this.State_VoiceStyle = judgeText.Substring(1, judgeText.Length - 2);
                    return;
                }
                this.State_VoiceStyle = judgeText.Substring(1, judgeText.Length - 1);
                return;
            }

            // Start from the configured values. A command style overrides the configured style,
            // and a matching CSV row overrides the style and all five numbers.
            string NowVoiceStyle = string.IsNullOrEmpty(this.State_VoiceStyle) ?
                Data.VoiceStyle : this.State_VoiceStyle;
            float MatchPitch = Data.Pitch;
            float MatchSpeed = Data.Speed;
            float MatchAccent = Data.Accent;
            float MatchVolume = Data.Volume;
            float MatchQuality = Data.Quality;
            // Spaces are dropped so the style can equal preset names, which are stripped the same
            // way before comparison.
            if (NowVoiceStyle != null)
            {
                NowVoiceStyle = NowVoiceStyle.Replace(" ", "");
            }

            //VOICEROIDのボイス名によって条件を調節
            int judgeno = 0;
            try
            {
                //条件分岐用CSVによる分岐
                lock (judgeDataList)
                {
                    foreach (CSVDataList CSVData in judgeDataList)
                    {
                        // judgeno is the 1-based index of the row within the loaded rules, which
                        // skip invalid lines, so it is not the file line.
                        judgeno++;
                        if (CSVData.RunMode == 0) continue;
                        // Rules test the recognized text before dictionary replacement. Exact mode
                        // trims the keyword and compares it with the whole text; partial mode
                        // needs the keyword anywhere in the text. The first matching row wins and
                        // the loop stops.
                        if ((CSVData.RunMode == 1 && text == CSVData.Keyword.TrimStart().TrimEnd()) ||
                            (CSVData.RunMode == 2 && text.IndexOf(CSVData.Keyword) >= 0))
                        {
                            //CSVデータを使っていよいよ書き換え処理。
                            NowVoiceStyle = CSVData.StyleMode;
                            MatchSpeed = CSVData.Speed;
                            MatchPitch = CSVData.Pitch;
                            MatchAccent = CSVData.Accent;
                            MatchVolume = CSVData.Volume;
                            MatchQuality = CSVData.Quality;
                            YukarinetteLogger.Instance.Debug("[INFO] 最終判断(" + judgeno + "行): 認識文字＝" + text);
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                YukarinetteLogger.Instance.Debug("[ERROR] 条件判断失敗(" + judgeno + "行):" + ex.Message);
                judgeText = text;
            }

            //音声合成
            foreach (KeyValuePair<string, string> x in DicDataList)
            {
                // Replacements run in dictionary enumeration order, each over the output of the
                // previous one, so a later pair can change text produced by an earlier one.
                text = text.Replace(x.Key, x.Value);
            }
            // Optional romaji-to-hiragana conversion; the configured suffix is then appended to
            // every spoken phrase.
            if (Data.FixEnglish)
            {
                text = RomaConvert.RomaToHira(text);
            }
            text += Data.FixLastword;

            // The name must contain '/', otherwise engineAndLibrary[1] throws and nothing is played.
            string[] engineAndLibrary = _LibraryName.Split('/');
            try
            {
                // GetTempFileName creates an empty file and returns its path; the JSON is written
                // into it, and the path is all the player receives. This method does not delete
                // the file.
                var TempFileName = Path.GetTempFileName();      // ファイル名だけかと思いきやフルパス名だった

                // JSONオブジェクトを作成
                var data = new Dictionary<string, object>();
                // Pitch is halved and shifted: 1 maps to 0, 0 to -0.5 and 2 to +0.5. Quality is
                // halved, so 1 maps to 0.5. Speed, accent and volume pass through unchanged.
                data["Speed"] = MatchSpeed;            //0.5～2.0;
                data["Pitch"] = MatchPitch / 2f - 0.5f;            //-0.5～+0.5
                data["Accent"] = MatchAccent;          //0.0 ～ 2.0;
                data["Volume"] = MatchVolume;          //0.0 ～ 2.0;
                data["Quality"] = MatchQuality / 2f;         //0.0 ～ 1.0;

                data["NoSettings"] = false;
                data["Text"] = text;
                // For the name 'CeVIO/すずきつづみ', Engine1 is 'すずきつづみ' (library) and Engine2 is
                // 'CeVIO' (engine); the 64-bit check below looks them up in that order.
                data["Engine1"] = engineAndLibrary[1];
                data["Engine2"] = engineAndLibrary[0];

                YukarinetteLogger.Instance.Debug("[INFO] Style=" + NowVoiceStyle);
                Dictionary<string, dynamic> param = new Dictionary<string, dynamic>();
                //VoiceParamデータを取り出し dynamic型に格納
                foreach (JObject preset in ParamDataList)
                {
                    YukarinetteLogger.Instance.Debug("[INFO] check Style=" + ((string)preset["Name"]).Replace(" ", "").Trim() + " <> " + NowVoiceStyle);
                    // NowVoiceStyle can be null here, which matches no preset; only the first
                    // preset with a matching name is used.
                    if (((string)preset["Name"]).Replace(" ", "").Trim() == NowVoiceStyle?.Trim())
                    {
                        foreach (var pair in preset)
                        {
                            YukarinetteLogger.Instance.Debug("[INFO] Style OK.,");
                            uint value = 0;
                            // Values are parsed as unsigned integers, so fractions, negatives or
                            // text become 0.
                            uint.TryParse(pair.Value.ToString(), out value);
                            if (pair.Key != "Name")
                            {
                                param[pair.Key] = value;
                            }
                        }
                        break;
                    }
                }
                // VoiceParam holds a JSON string, so the preset values are escaped JSON nested in
                // the file; with no matching preset it is '{}'.
                data["VoiceParam"] = JsonConvert.SerializeObject(param);

                // The file is written and closed before the player is contacted, so its JSON is
                // complete when read.
                using (StreamWriter file = new StreamWriter(TempFileName, false, Encoding.UTF8))
                {
                    file.Write(JsonConvert.SerializeObject(data));
                    file.Close();
                }

                var playerFolder = "PE";
                var playerExe = "PlayEngine.exe";            // 32bit
                // Because && binds tighter than ||, the 64-bit player is chosen when the engine
                // list has an entry for this engine and library marked 64-bit, or whenever the
                // host runs 64-bit; otherwise PE\PlayEngine.exe is used.
                if (LibraryNames.Where(item => item.EngineName == (string)data["Engine2"] && item.LibraryName == (string)data["Engine1"]).Select(item => item.Is64BitProcess).Count() > 0 &&
                    LibraryNames.Where(item => item.EngineName == (string)data["Engine2"] && item.LibraryName == ((string)data["Engine1"])).Select(item => item.Is64BitProcess).First() ||
                    Environment.Is64BitProcess)
                {
                    playerFolder = "PE64";
                    playerExe = "PlayEngine64.exe";   // "64bit
                }
                // Whether an engine is already running is checked by the engine chosen above.
                string targetPlayEngine = playerFolder == "PE64" ? "PlayEngine64" : "PlayEngine";
                // Any process with the chosen player's name counts as running, and the request
                // then goes over HTTP instead of starting a new player.
                Process[] processes = Process.GetProcessesByName(targetPlayEngine);
                if (processes.Length > 0)
                {
                    using (var request = new HttpRequestMessage() { Method = HttpMethod.Get })
                    {
                        // A running engine is reached by HTTP; the port depends on the engine
                        // chosen above (35741 for 64-bit, 35740 for 32-bit) and must match the
                        // engine's listener.
                        int httpport = playerFolder == "PE64" ? 35741 : 35740;
                        // The temp path is put into the query string URL-encoded.
                        string url = string.Format("http://127.0.0.1:{0}/api/play?file={1}", httpport, Uri.EscapeDataString(TempFileName));
                        request.RequestUri = new Uri(url);
                        // Blocks until the headers arrive (at most the 10-second timeout), then
                        // reads and discards the body. An HTTP failure goes to the catch below,
                        // and the phrase is not played.
                        var response = this.netclient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false).GetAwaiter().GetResult();
                        response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                    }
                }
                else
                {
                    // The player is started from the PE or PE64 folder beside this plugin's
                    // assembly, with the quoted temp file path as its only argument; DebugMode
                    // shows its window.
                    string runExeFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), playerFolder, playerExe);
                    ProcessStartInfo psInfo = new ProcessStartInfo();
                    psInfo.FileName = runExeFile;
                    psInfo.UseShellExecute = true;
                    psInfo.Arguments = "\"" + TempFileName + "\"";
                    psInfo.CreateNoWindow = true;
                    psInfo.WindowStyle = Data.DebugMode ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden;
                    psInfo.WorkingDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                    Process.Start(psInfo);
                }
            }
            catch (Exception ex)
            {
                // Any failure in building the request or reaching the player is logged here, and
                // the phrase is dropped.
                YukarinetteLogger.Instance.Debug("[ERROR] 実行失敗2：" + ex.Message);
            }
            YukarinetteLogger.Instance.Debug("end.");
        }
    }
}
