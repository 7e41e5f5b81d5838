/*
 * Turns each recognized utterance into a play request for an external speech player. SpeechControl
 * refreshes three shared tables from disk: a Shift_JIS keyword CSV, a JSON preset list beside the
 * host executable, and a Shift_JIS replacement dictionary. It then handles "@" style commands,
 * takes the style and five voice values from the first matching CSV row, applies the dictionary
 * replacements, and writes the result as JSON to a temp file. The file path goes by HTTP GET to a
 * running PlayEngine process, or as the argument of a newly started one. The constructor sets up
 * process-wide networking and the HttpClient that Dispose releases.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Speech;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using Yukarinette.Distribution.Plugin.Core;

namespace Yukarinette.Distribution.Plugin
{
    /// <summary>
    /// Load flags and timestamps are per instance, but the parsed tables below are static, so every
    /// instance fills and reads the same lists.
    /// </summary>
    public class AI_IA_Manager : VoiceroidManager, IDisposable
    {
        /// <summary>
        /// Keyword rows in file order; the matching loop stops at its first hit, so an earlier row
        /// wins over a later one that would also match.
        /// </summary>
        private static List<CSVDataList> judgeDataList = new List<CSVDataList>();
        /// <summary>
        /// Replacement pairs; each pair is applied in turn to the output of the previous
        /// replacement, not to the original text.
        /// </summary>
        private static Dictionary<string, string> DicDataList = new Dictionary<string, string>();
        /// <summary>
        /// Presets from CeVIOPreset.json; Json.NET turns each JSON object into a JObject, and the
        /// preset lookup casts every element to JObject.
        /// </summary>
        private static List<object> ParamDataList = new List<object>();
        /// <summary>
        /// Engine list queried by the constructor; if the query throws, it keeps its earlier value,
        /// which is empty at first, and the 64-bit choice then rests on the host process alone.
        /// </summary>
        private static SpeechEngineInfo[] LibraryNames = new SpeechEngineInfo[0];
        /// <summary>
        /// Split on '/' before playback: its first part becomes Engine2 and its second part
        /// Engine1.
        /// </summary>
        string _LibraryName = "";

        private HttpClient netclient;
        private Boolean CSVloaded = false;
        private Boolean Dicloaded = false;
        private Boolean Jsonloaded = false;
        /// <summary>
        /// Start at tick 0; together with the false load flags, this makes the first call read
        /// every file.
        /// </summary>
        private DateTime dtUpdate = new DateTime(0);
        private DateTime dtDicUpdate = new DateTime(0);
        private DateTime dtJsonUpdate = new DateTime(0);
        private string State_VoiceStyle = null; // 特定の条件で、以降の条件を一時的に上書きする

        /// <summary>
        /// Each setup step has its own empty catch, so a failing step leaves that part unset
        /// instead of stopping plugin load.
        /// </summary>
        public AI_IA_Manager(string voiceroidName) : base(voiceroidName)
        {
            _LibraryName = voiceroidName;
            YukarinetteLogger.Instance.Debug("start.");
            try
            {
                LibraryNames = global::Speech.SpeechController.GetAllSpeechEngine(true);
            }
            catch
            { }
            try
            {
                // ServicePointManager settings act on the whole process, not only this plugin: no
                // 100-continue handshake, TLS 1.2 added to the allowed protocols, and limits
                // raised to 50.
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
                //HTTP通信の構成 net472
                netclient = new HttpClient();
                netclient.DefaultRequestHeaders.ExpectContinue = false;
                // Closes the connection after each request, so every play request opens a fresh
                // local connection.
                netclient.DefaultRequestHeaders.ConnectionClose = true;
                // Ten-second limit; a player that does not answer in time makes the send throw,
                // and the catch around playback logs it.
                netclient.Timeout = new TimeSpan(0,0,10);
            }
            catch
            { }

            YukarinetteLogger.Instance.Debug("end.");
        }


        public void Dispose()
        {
            try
            {
                // Null-conditional because the constructor may have left netclient unset.
                netclient?.Dispose();
            }
            catch { }

        }


        /// <summary>
        /// Each stage has its own try/catch, so a failed file read or keyword match is only logged,
        /// and processing goes on with whatever the shared tables then hold.
        /// </summary>
        protected override void SpeechControl(string text, ConfigData Data)
        {
            YukarinetteLogger.Instance.Debug("start. text=" + text);

            //////////////////////////////
            // CSVファイルの読込
            //
            DateTime dt = this.dtUpdate;
            // dt, dtDic and dtJson keep the stamps from before this call so they can be compared
            // with the fresh ones read below.
            DateTime dtDic = this.dtDicUpdate;
            DateTime dtJson = this.dtJsonUpdate;
            try
            {
                FileInfo fi = new FileInfo(Data.CSVFile);
                try
                {
                    // The last write time is the change signal; the creation time is the fallback
                    // if reading it throws.
                    this.dtUpdate = fi.LastWriteTime;
                }
                catch (Exception e) { this.dtUpdate = fi.CreationTime; }

                // Reload when nothing is loaded yet or when the file's stamp differs from the one
                // held before this call.
                if ((this.CSVloaded == false)
                 || (dt.ToFileTime() != this.dtUpdate.ToFileTime()))
                {

                    // The shared list is emptied before reading, so a failure mid-file leaves only
                    // the rows read up to that point.
                    judgeDataList.Clear();

                    StreamReader sr = null;
                    try
                    {
                        this.dtUpdate = dt;
                        sr = new StreamReader(Data.CSVFile, System.Text.Encoding.GetEncoding("Shift_JIS"));
                        while (sr.EndOfStream == false)
                        {
                            // Quotes are stripped and cells split at every comma, so no cell can
                            // hold a comma. The columns are mode, keyword, style, pitch, speed,
                            // accent, volume and quality; padding to nine cells keeps the indexes
                            // below valid for short rows.
                            List<string> datas = sr.ReadLine().Replace("\"", "").Split(',').ToList();
                            while (datas.Count < 9) { datas.Add(""); }
                            CSVDataList newData = new CSVDataList();
                            // Rows lacking a mode or a keyword are skipped.
                            if ((datas[0] == "") || (datas[1] == "")) { continue; }
                            newData.RunMode = 0;
                            // 完全 requires the whole utterance to equal the keyword, and 一部
                            // requires the keyword to appear in it; any other mode stays 0 and the
                            // row never matches.
                            if (datas[0].Trim() == "完全") { newData.RunMode = 1; }
                            if (datas[0].Trim() == "一部") { newData.RunMode = 2; }

                            // Spaces are removed from the keyword at load, so a keyword written "a
                            // b" is stored as "ab".
                            datas[1] = datas[1].Replace(" ", "");
                            newData.Keyword = datas[1];
                            newData.StyleMode = datas[2];
                            newData.Pitch = 0.0f;
                            newData.Speed = 1.0f;
                            newData.Accent = 1.0f;
                            newData.Volume = 1.0f;
                            newData.Quality = 1.0f;

                            // TryParse writes 0 on failure, so an empty or bad cell gets its
                            // default set above back.
                            float.TryParse(datas[3], out newData.Pitch);
                            if (!float.TryParse(datas[4], out newData.Speed)) { newData.Speed = 1.0f; }
                            if (!float.TryParse(datas[5], out newData.Accent)) { newData.Accent = 1.0f; }
                            if (!float.TryParse(datas[6], out newData.Volume)) { newData.Volume = 1.0f; }
                            if (!float.TryParse(datas[7], out newData.Quality)) { newData.Quality = 1.0f; }

                            judgeDataList.Add(newData);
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
                    // The flag is set even when the read failed.
                    this.CSVloaded = true;
                }

            }
            catch (Exception ex2)
            {
                YukarinetteLogger.Instance.Debug("[ERROR] CSV更新確認or読込失敗:" + ex2.Message);
            }


            //////////////////////////////
            // Jsonファイルの読込
            //
            try
            {
                // The preset file is looked up beside the host executable (the first command-line
                // argument), not beside this plugin's DLL.
                var file_path = Path.Combine(Path.GetDirectoryName(Environment.GetCommandLineArgs()[0]), "CeVIOPreset.json");

                FileInfo fi = new FileInfo(file_path);
                try
                {
                    this.dtJsonUpdate = fi.LastWriteTime;
                }
                catch (Exception e) { this.dtJsonUpdate = fi.CreationTime; }

                if ((this.Jsonloaded == false)
                 || (dtJson.ToFileTime() != this.dtJsonUpdate.ToFileTime()))
                {
                    //テキストページのデータ読込
                    try
                    {
                        // A missing or unreadable preset file leaves the previous presets in
                        // place, because ParamDataList is only replaced after a successful parse.
                        if (System.IO.File.Exists(file_path))
                        {
                            using (StreamReader file = new StreamReader(file_path, Encoding.UTF8))
                            {
                                string json = file.ReadToEnd();
                                // A file holding only JSON null deserializes to null and becomes
                                // an empty list here.
                                ParamDataList = JsonConvert.DeserializeObject<List<object>>(json) ?? new List<object>();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors in this step go to the console rather than the plugin log.
                        Console.WriteLine("-------------------------------------");
                        Console.WriteLine("■エラー：" + ex.Message);
                    }
                    this.Jsonloaded = true;
                }

            }
            catch (Exception ex2)
            {
                YukarinetteLogger.Instance.Debug("[ERROR] JSON更新確認or読込失敗:" + ex2.Message);
            }


            //////////////////////////////
            // Dicファイルの読込
            //
            try
            {
                FileInfo fi = new FileInfo(Data.DicFile);
                try
                {
                    this.dtDicUpdate = fi.LastWriteTime;
                }
                catch (Exception e) { this.dtDicUpdate = fi.CreationTime; }

                if ((this.Dicloaded == false)
                 || (dtDic.ToFileTime() != this.dtDicUpdate.ToFileTime()))
                {
                    DicDataList.Clear();

                    StreamReader sr = null;
                    try
                    {
                        this.dtDicUpdate = dtDic;
                        sr = new System.IO.StreamReader(Data.DicFile, System.Text.Encoding.GetEncoding("Shift_JIS"));
                        while (sr.EndOfStream == false)
                        {
                            // Each row is key,value after quotes are removed, and cells past the
                            // second are ignored. A row with no value maps its key to an empty
                            // string, so that key is deleted from the spoken text.
                            List<string> datas = sr.ReadLine().Replace("\"", "").Split(',').ToList();
                            while (datas.Count < 2) { datas.Add(""); }
                            if (datas[0] != "")
                            {
                                // A repeated key takes the replacement of its later row.
                                DicDataList[datas[0]] = datas[1];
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
            catch (Exception ex2)
            {
                YukarinetteLogger.Instance.Debug("[ERROR] Dic更新確認or読込失敗:" + ex2.Message);
            }



            //////////////////////////////
            // 音声出力処理
            //

            string judgeText = text;
            // A line starting with "@" is a style command, not speech. For example, "@happy。"
            // stores "happy" without the trailing 。, "@happy" also stores "happy", and "@" alone
            // clears the stored style. The method returns without playing anything.
            if ((judgeText.Length > 0) && (judgeText.Substring(0, 1) == "@"))
            {//text1行1行が@使用、対となる@stateも残っている
                if (judgeText == "@")
                {//@指示のみで以後無条件を選択したら、@stateを削除する
                    this.State_VoiceStyle = null;
                }
                else if (judgeText.Substring(judgeText.Length - 1, 1) == "。")
                {//　text　「＠あああ。」「@あああ。」かつ、それ以外の@指示無しで”あああ。”を読みたい役
                    this.State_VoiceStyle = judgeText.Substring(1, judgeText.Length - 2);
                }
                else
                {//text「@あああ」でも「@あああ。」でも、論理的には「＠あああ。」「@あああ。」は同じ意味。
                    this.State_VoiceStyle = judgeText.Substring(1, judgeText.Length - 1);
                }
                return;
            }

            // A style stored by an earlier @ command wins over the configured one until "@" clears
            // it; a matching CSV row below still overrides both.
            string VoiceStyle = String.IsNullOrEmpty(this.State_VoiceStyle) ? Data.VoiceStyle : this.State_VoiceStyle;

            float CEVIO_speed = Data.Speed;
            float CEVIO_pitch = Data.Pitch;
            float CEVIO_accent = Data.Accent;
            float CEVIO_volume = Data.Volume;
            float CEVIO_quality = Data.Quality;
            // Spaces are removed so the style compares against preset names, which get the same
            // treatment.
            VoiceStyle = VoiceStyle?.Replace(" ", "");

            int lineno = 0;
            try
            {
                lock (judgeDataList)
                {
                    foreach (CSVDataList line in judgeDataList)
                    {
                        lineno += 1;
                        if (line.RunMode == 0) { continue; }
                        // Exact mode compares the raw utterance with the keyword; partial mode is
                        // a plain substring test.
                        if (((line.RunMode == 1) && (judgeText == line.Keyword.TrimStart().TrimEnd()))
                         || ((line.RunMode == 2) && (judgeText.IndexOf(line.Keyword) >= 0)))
                        {
                            // A hit replaces the style and all five values with the row's own,
                            // even when the row's style cell is empty.
                            VoiceStyle = line.StyleMode;
                            CEVIO_speed = line.Speed;
                            CEVIO_pitch = line.Pitch;
                            CEVIO_accent = line.Accent;
                            CEVIO_volume = line.Volume;
                            CEVIO_quality = line.Quality;
                            YukarinetteLogger.Instance.Debug("[INFO] 最終判断(" + lineno + "行): 認識文字＝" + text);
                            break;
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                YukarinetteLogger.Instance.Debug("[ERROR] 条件判断失敗(" + lineno + "行):" + ex.Message);
                judgeText = text;
            }


            // 辞書置換
            foreach (KeyValuePair<string, string> pair in DicDataList)
            {
                // Replacement runs after matching, so keywords are tested against the text as
                // recognized, not as replaced.
                text = text.Replace(pair.Key, pair.Value);
            }

            // The configured ending is appended after the romaji conversion, so the ending itself
            // is never converted.
            if (Data.FixEnglish) { text = RomaConvert.RomaToHira(text); }
            text += Data.FixLastword;


//■音声合成エンジンApiからの合成音声を取得します
string[] engineAndLibrary = _LibraryName.Split('/');

try
{
    //一時ファイル
    string file = Path.GetTempFileName();
    // GetTempFileName has already created an empty file at that path; the writer below overwrites
    // it with this job as JSON.
    var data = new Dictionary<string, object>();
    data["Speed"] = CEVIO_speed;
    // Pitch and quality are rescaled for the player: pitch 0 becomes -0.5 and pitch 1 becomes 0,
    // and quality 1 becomes 0.5. Speed, accent and volume pass unchanged.
    data["Pitch"] = CEVIO_pitch/2-0.5f;
    data["Accent"] = CEVIO_accent;
    data["Volume"] = CEVIO_volume;
    data["Quality"] = CEVIO_quality/2;
    data["NoSettings"] = false;
    data["Text"] = text;
    // For the name "CeVIOAI/IA" that the plugin passes in, Engine1 is "IA" and Engine2 is
    // "CeVIOAI". A name without '/' makes this index throw, the catch below logs it, and nothing
    // plays.
    data["Engine1"] = engineAndLibrary[1];
    data["Engine2"] = engineAndLibrary[0];

YukarinetteLogger.Instance.Debug("[INFO] Style=" + VoiceStyle);
    var VoiceParams = new Dictionary<String, object>();
    // The first preset whose Name, with spaces removed, equals the style supplies the voice
    // parameters. Each other property is parsed as UInt32, so a value that does not parse, such as
    // "-5" or "abc", becomes 0.
    foreach (JObject item in ParamDataList)
    {
YukarinetteLogger.Instance.Debug("[INFO] check Style=" + ((string)item["Name"]).Replace(" ", "").Trim() + " <> " + VoiceStyle);
        // When no style was resolved, VoiceStyle is null and no preset matches.
        if (((String)item["Name"]).Replace(" ", "").Trim() == VoiceStyle?.Trim())
        {
            foreach (var param in item)
            {
YukarinetteLogger.Instance.Debug("[INFO] Style OK.,");
                UInt32 value = 0;
                UInt32.TryParse(param.Value.ToString(), out value);
                if (param.Key != "Name") { VoiceParams[param.Key] = value; }
            }
            break;
        }
    }
    // The parameters are stored as a nested JSON string; with no matching preset they are "{}".
    data["VoiceParam"] = JsonConvert.SerializeObject(VoiceParams);

    // ファイル書き込み
    using (StreamWriter sw = new StreamWriter(file, false, Encoding.UTF8))
    {
        sw.Write(JsonConvert.SerializeObject(data));
        sw.Close();
    }

    string playerFolder = "PE";
    string exe = "PlayEngine.exe";
    // The 64-bit player is used when the listed engine for this Engine2/Engine1 pair reports a
    // 64-bit process, or when the host itself runs as 64-bit; the Count check keeps First from
    // throwing when no engine matches.
    if ((LibraryNames.Where(item => item.EngineName == (String)data["Engine2"] && item.LibraryName == (String)data["Engine1"]).Select(item => item.Is64BitProcess).Count() > 0
     && LibraryNames.Where(item => item.EngineName == (String)data["Engine2"] && item.LibraryName == (String)data["Engine1"]).Select(item => item.Is64BitProcess).First())
     || Environment.Is64BitProcess)
    {
        playerFolder = "PE64";
        exe = "PlayEngine64.exe";
    }

    //起動中か？
    if (System.Diagnostics.Process.GetProcessesByName(playerFolder == "PE64" ? "PlayEngine64" : "PlayEngine").Length > 0)
    {
        // A player already running gets the temp file path by HTTP GET on its local port, 35741
        // for the 64-bit player and 35740 for the 32-bit one.
        using (var request = new HttpRequestMessage())
        {
            //tcpで渡してみる、といいたいところだけどデバック用のソケット通信を使う
            int port = playerFolder == "PE64" ? 35741 : 35740;
            String uri = String.Format("http://127.0.0.1:{0}/api/play?file={1}", port, Uri.EscapeDataString(file));
            request.Method = HttpMethod.Get;
            request.RequestUri = new Uri(uri);

            // The call blocks until the response headers arrive and then reads the body, which is
            // discarded; the status code is not checked.
            var response = netclient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false).GetAwaiter().GetResult();
            response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
        }
    }
    else
    {
        // A new player starts from the PE or PE64 folder beside this plugin's DLL, with the quoted
        // temp file path as its argument; its window is shown only in debug mode.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo()
        {
            FileName = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), playerFolder, exe)
            , Arguments = "\"" + file + "\""
            , CreateNoWindow = true
            , UseShellExecute = true
            , WorkingDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)
            , WindowStyle = Data.DebugMode ? System.Diagnostics.ProcessWindowStyle.Normal : System.Diagnostics.ProcessWindowStyle.Hidden
        });
    }
}
catch (Exception ex2)
{
    YukarinetteLogger.Instance.Debug("[ERROR] 実行失敗2：" + ex2.Message);
}

            YukarinetteLogger.Instance.Debug("end.");
        }
    }
}
