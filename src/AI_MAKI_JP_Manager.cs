/*
 * Turns recognized speech text into a request for an external voice player process. On each call,
 * SpeechControl first checks three inputs by file timestamp: a keyword CSV of per-phrase style and
 * voice values, a JSON list of named style presets, and a word replacement dictionary. Any input
 * that is new or changed is reloaded into static tables shared by all instances. The method then
 * either caches a style given with a leading "@", or takes the style and values from the first
 * matching CSV row, rewrites the text and writes everything as JSON to a temp file. That file path
 * goes to an already running player over local HTTP, or to a newly started player as its argument.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Speech;
using Yukarinette;

namespace Yukarinette.Distribution.Plugin
{
    /// <summary>
    /// The voice name passed in is kept and later split at '/' into engine and library parts, so it
    /// must contain a slash for playback to be attempted.
    /// </summary>
    public class AI_MAKI_JP_Manager
        : Yukarinette.Distribution.Plugin.Core.VoiceroidManager, IDisposable
    {
        /// <summary>
        /// Shared by every playback request; it is set up once in the constructor with a 10 second
        /// timeout and released in Dispose.
        /// </summary>
        private HttpClient netclient;

        /// <summary>
        /// These three tables are static, so every instance shares the last loaded CSV rows,
        /// dictionary and presets. The flags and timestamps that decide when to reload are kept per
        /// instance.
        /// </summary>
        private static List<Yukarinette.Distribution.Plugin.Core.CSVDataList> judgeDataList = new List<Yukarinette.Distribution.Plugin.Core.CSVDataList>();
        private static Dictionary<string, string> DicDataList = new Dictionary<string, string>();
        private static List<object> ParamDataList = new List<object>();

        /// <summary>
        /// Each flag forces the first load of its file. After that, a reload depends on the file
        /// timestamp differing from the one held at the start of the call.
        /// </summary>
        private bool CSVloaded = false;
        private bool Dicloaded = false;
        private bool Jsonloaded = false;
        private DateTime dtUpdate = new DateTime();
        private DateTime dtDicUpdate = new DateTime();
        private DateTime dtJsonUpdate = new DateTime();
        private string State_VoiceStyle = null;

        /// <summary>
        /// Installed speech engines as found at construction. This stays empty if discovery throws,
        /// and it is used only to choose between the 32-bit and 64-bit player.
        /// </summary>
        private static SpeechEngineInfo[] LibraryNames = new SpeechEngineInfo[0];
        private String _LibraryName = "";

        public AI_MAKI_JP_Manager(String voiceroidName)
            : base(voiceroidName)
        {
            _LibraryName = voiceroidName;

            YukarinetteLogger.Instance.Debug("start.");
            try
            {
                LibraryNames = global::Speech.SpeechController.GetAllSpeechEngine(true);
            }
            catch
            {
            }
            try
            {
                // These are process-wide network settings that affect all HTTP use in the host,
                // not only this class. Any failure is ignored so construction still completes.
                System.Net.ServicePointManager.Expect100Continue = false;
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
                System.Net.ServicePointManager.DefaultConnectionLimit = 50;
                System.Net.ServicePointManager.MaxServicePoints = 50;
                AppContext.SetSwitch("System.Net.Http.UseSocketsHttpHandler",true);
                AppContext.SetSwitch("System.Net.Http.SocketsHttpHandler.Http2Support",true);
            }
            catch
            {
            }
            try
            {
                // Each request closes its connection and gives up after 10 seconds. If creation
                // fails, netclient stays null, and HTTP playback later throws inside
                // SpeechControl's catch, where it is only logged.
                netclient = new HttpClient();
                netclient.DefaultRequestHeaders.ExpectContinue = false;
                netclient.DefaultRequestHeaders.ConnectionClose = true;
                netclient.Timeout = TimeSpan.FromSeconds(10);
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
              // Null-conditional, so a client that was never created is skipped.
              netclient?.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns early without playing anything when the text is an "@" style command. Load
        /// failures are logged, and the call carries on with whatever tables are already held.
        /// </summary>
        protected override void SpeechControl(string text, Yukarinette.Distribution.Plugin.Core.ConfigData Data)
        {
            YukarinetteLogger.Instance.Debug("start. text=" + text);

            // The stored timestamps are captured before each file is checked, so that the fresh
            // value can be compared with the earlier one.
            var Bf_dtUpdate = this.dtUpdate;
            var Bf_dtDicUpdate = this.dtDicUpdate;
            var Bf_dtJsonUpdate = this.dtJsonUpdate;
            try
            {
                //CSV
                var info = new FileInfo(Data.CSVFile);
                try
                {
                    // If reading the write time throws, the creation time is used as the file's
                    // timestamp instead.
                    dtUpdate = info.LastWriteTime;
                }
                catch (Exception ex)
                {
                    dtUpdate = info.CreationTime;
                }
                if (CSVloaded == false || Bf_dtUpdate.ToFileTime() != dtUpdate.ToFileTime())
                {
                    // The shared rows are cleared before reading, so a file that fails partway
                    // leaves only the rows read before the error.
                    judgeDataList.Clear();
                    StreamReader reader = null;
                    try
                    {
                        dtUpdate = Bf_dtUpdate;
                        reader = new StreamReader(Data.CSVFile, Encoding.GetEncoding("Shift_JIS"));
                        while (reader.EndOfStream == false)
                        {
                            // Quotes are stripped and lines are split on every comma, so a field
                            // cannot contain a comma itself. Padding to nine fields lets short
                            // rows index up to column 8; for example, a row with only a mode and a
                            // keyword gets empty strings for its style and all its numbers.
                            var line = reader.ReadLine().Replace("\"", "");
                            var values = line.Split(',');
                            var list = values.ToList();
                            while (list.Count < 9)
                            {
                                list.Add("");
                            }
                            Yukarinette.Distribution.Plugin.Core.CSVDataList list2 = new Yukarinette.Distribution.Plugin.Core.CSVDataList();
                            // Rows missing a mode or keyword are skipped. Column 0 is the match
                            // mode (完全 means exact = 1, 一部 means partial = 2, and anything else
                            // gives 0, which never matches). Column 1 is the keyword, column 2 the
                            // style, and columns 3 to 7 are pitch, speed, accent, volume and
                            // quality.
                            if (!string.IsNullOrEmpty(list[0]) && !string.IsNullOrEmpty(list[1]))
                            {
                                //入力タイプ
                                list2.RunMode = 0;
                                if (list[0].Trim() == "完全")
                                {
                                    list2.RunMode = 1;
                                }
                                if (list[0].Trim() == "一部")
                                {
                                    list2.RunMode = 2;
                                }

                                // Spaces are removed from the keyword, so "good morning" only
                                // matches recognized text containing "goodmorning".
                                list[1] = list[1].Replace(" ", "");
                                list2.Keyword = list[1];
                                list2.StyleMode = list[2];
                                // Defaults stay when a number fails to parse: TryParse writes 0 on
                                // failure, and the default is then put back. For example, an empty
                                // pitch field gives 0, and an empty speed field gives 1.
                                list2.Pitch = 0;
                                list2.Speed = 1;
                                list2.Accent = 1;
                                list2.Volume = 1;
                                list2.Quality = 1;

                                float.TryParse(list[3], out list2.Pitch);
                                if (!float.TryParse(list[4], out list2.Speed)) list2.Speed = 1;
                                if (!float.TryParse(list[5], out list2.Accent)) list2.Accent = 1;
                                if (!float.TryParse(list[6], out list2.Volume)) list2.Volume = 1;
                                if (!float.TryParse(list[7], out list2.Quality)) list2.Quality = 1;

                                judgeDataList.Add(list2);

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
                        if (reader != null) { reader.Close(); }
                    }
                    // Set even when reading failed, so the first-load condition no longer applies
                    // on later calls.
                    CSVloaded = true;
                }
            }
            catch (Exception e)
            {
                YukarinetteLogger.Instance.Debug("[ERROR] CSV更新確認or読込失敗:" + e.Message);
            }
            //Jsonファイル
            try
            {
                // The preset file is looked for next to the host executable, not next to the
                // plugin assembly. It is read as a JSON array whose elements are objects that each
                // carry a Name.
                var JsonFile = Path.Combine(Path.GetDirectoryName(Environment.GetCommandLineArgs()[0]),"CeVIOPreset.json");
                var info = new FileInfo(JsonFile);
                try
                {
                    dtJsonUpdate = info.LastWriteTime;
                }
                catch (Exception ex)
                {
                    dtJsonUpdate = info.CreationTime;
                }

                if (Jsonloaded == false || Bf_dtJsonUpdate.ToFileTime() != dtJsonUpdate.ToFileTime())
                {
                    try
                    {
                        // A missing file keeps the previously loaded presets. A document that
                        // deserializes to null, such as the literal null, becomes an empty list.
                        if (File.Exists(JsonFile))
                        {
                            using (var reader = new StreamReader(JsonFile, Encoding.UTF8))
                            {
                                ParamDataList = JsonConvert.DeserializeObject<List<object>>(reader.ReadToEnd()) ?? new List<object>();
                            }
                        }
                  }
                    catch (Exception e)
                    {
                        // Errors in this step go to the console rather than to the plugin log.
                        Console.WriteLine("-------------------------------------");
                        Console.WriteLine("■エラー：" + e.Message);
                    }
                    Jsonloaded = true;
                }
            }
            catch (Exception e)
            {
                YukarinetteLogger.Instance.Debug("[ERROR] JSON更新確認or読込失敗:" + e.Message);
            }
            //DicFile
            try
            {
                var info = new FileInfo(Data.DicFile);
                try
                {
                    dtDicUpdate = info.LastWriteTime;
                }
                catch (Exception ex)
                {
                    dtDicUpdate = info.CreationTime;
                }

                if (Dicloaded == false || Bf_dtDicUpdate.ToFileTime() != dtDicUpdate.ToFileTime())
                {
                    DicDataList.Clear();
                    StreamReader reader = null;
                    try
                    {
                        dtDicUpdate = Bf_dtDicUpdate;
                        reader = new StreamReader(Data.DicFile, Encoding.GetEncoding("Shift_JIS"));
                        while (reader.EndOfStream == false)
                        {
                            // Each row is key,value once quotes are removed. A row with no comma
                            // maps its key to an empty string, which deletes that text, and a row
                            // with an empty key is ignored.
                            var line = reader.ReadLine().Replace("\"", "");
                            var values = line.Split(',');
                            var list = values.ToList();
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
                        if (reader != null) { reader.Close(); }
                    }
                    Dicloaded = true;
                }
            }
            catch (Exception e)
            {
                YukarinetteLogger.Instance.Debug("[ERROR] Dic更新確認or読込失敗:" + e.Message);
            }

            var judgeText = text;

            //特殊：@が先頭に付いていれば、そのスタイル変更をキャッシュ
            if (judgeText.Length > 0 && judgeText.Substring(0, 1) == @"@")
            {
                // Examples: "@" clears the cached style, "@happy。" stores "happy" without the
                // trailing full stop, and "@happy" stores "happy". "@。" stores an empty string,
                // which falls back to the configured style. None of these commands is spoken.
                if (judgeText == @"@")
                {
                    State_VoiceStyle = null;
                    return;
                }
                else if (judgeText.Substring(judgeText.Length-1, 1) == "。")
                {
                    State_VoiceStyle = judgeText.Substring(1, judgeText.Length - 2);
                    return;
                }
                else
                {
                    State_VoiceStyle = judgeText.Substring(1, judgeText.Length - 1);
                    return;
                }
            }


            // Priority from lowest to highest is the configured style, then the cached "@" style,
            // then the first matching CSV row, which also replaces all five numeric values.
            var VoiceStyle = string.IsNullOrEmpty(State_VoiceStyle) ? Data.VoiceStyle : State_VoiceStyle;
            var Speed = Data.Speed;
            var Pitch = Data.Pitch;
            var Accent = Data.Accent;
            var Volume = Data.Volume;
            var Quality = Data.Quality;

            // Spaces are removed so the style can compare equal to preset names, which have their
            // spaces removed as well.
            VoiceStyle = VoiceStyle?.Replace(" ", "");

            int i = 0;
            try
            {
                lock (judgeDataList)
                {
                    // Rows are tested in file order and the first hit ends the search. Exact mode
                    // compares the whole recognized text with the trimmed keyword, while partial
                    // mode looks for the keyword anywhere in the text. i counts every row for the
                    // log, including skipped mode-0 rows.
                    foreach (Yukarinette.Distribution.Plugin.Core.CSVDataList judgeData in judgeDataList)
                    {
                        i += 1;
                        if (judgeData.RunMode != 0)
                        {
                            if (judgeData.RunMode == 1 && judgeText == judgeData.Keyword.TrimStart().TrimEnd()
                            ||
                               judgeData.RunMode == 2 && judgeText.IndexOf(judgeData.Keyword) >= 0)
                            {
                                VoiceStyle = judgeData.StyleMode;
                                Speed = judgeData.Speed;
                                Pitch = judgeData.Pitch;
                                Accent = judgeData.Accent;
                                Volume = judgeData.Volume;
                                Quality = judgeData.Quality;
                                YukarinetteLogger.Instance.Debug("[INFO] 最終判断(" + i + "行): 認識文字＝" + text);
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                YukarinetteLogger.Instance.Debug("[ERROR] 条件判断失敗(" + i + "行):" + e.Message);
                judgeText = text;
            }




            //日本語以外を日本語に変換
            foreach (KeyValuePair<string, string> entry in DicDataList)
            {
                // Matching above used the text as recognized, before these rewrites. Each entry is
                // applied to the output of the earlier ones, so text produced by one replacement
                // can be replaced again by a later key.
                text = text.Replace(entry.Key, entry.Value);
            }
            //ローマ字をひらがなに変換
            if (Data.FixEnglish)
            {
                // Runs after dictionary replacement, so Latin-letter output from the dictionary is
                // converted too.
                text = Yukarinette.Distribution.Plugin.Core.RomaConvert.RomaToHira(text);
            }
            //接尾辞
            text += Data.FixLastword;

            // For example, "CeVIOAI/弦巻マキ (日)" gives "CeVIOAI" at index 0 and "弦巻マキ (日)" at index
            // 1. A name without '/' makes index 1 throw, and the catch below logs this and skips
            // playback.
            var engineAndLibrary  = _LibraryName.Split('/');

            try
            {
                // GetTempFileName creates an empty file, which is then overwritten with the
                // request JSON. The player reads that file by its path.
                var datafile = Path.GetTempFileName();
                Dictionary<string, object> data = new Dictionary<string, object>();
                data["Speed"] = Speed;
                // Pitch is halved and shifted, and Quality is halved, before sending. A pitch of 1
                // becomes 0, a pitch of 0 becomes -0.5, and a quality of 1 becomes 0.5.
                data["Pitch"] = (Pitch / 2.0f - 0.5f);
                data["Accent"] = Accent;
                data["Volume"] = Volume;
                data["Quality"] = (Quality / 2.0f);
                data["NoSettings"] = false;
                data["Text"] = text;
                // Engine1 holds the library part of the name and Engine2 the engine part.
                data["Engine1"] = engineAndLibrary[1];
                data["Engine2"] = engineAndLibrary[0];

                YukarinetteLogger.Instance.Debug("[INFO] Style=" + VoiceStyle );

                Dictionary<string, object> voiceParam = new Dictionary<string, object>();

                // Each element is cast to JObject, so a non-object entry throws and ends playback
                // through the catch below. Only the first preset whose name equals the style is
                // used. Every other property of that preset becomes an unsigned integer, and text
                // that does not parse as one, such as "-5" or "0.5", is sent as 0.
                foreach(JObject preset in ParamDataList){
                    YukarinetteLogger.Instance.Debug("[INFO] check Style=" + ((string)preset["Name"]).Replace(" ", "").Trim()+" <> "+VoiceStyle);
                    if(((string)preset["Name"]).Replace(" ","").Trim() == VoiceStyle?.Trim()){
                         foreach(var pair in preset){
                            YukarinetteLogger.Instance.Debug("[INFO] Style OK.,");
                            UInt32 value = 0;
                            UInt32.TryParse(pair.Value.ToString() ,out value);
                            if(pair.Key != "Name"){
                                voiceParam[pair.Key] = value;
                            }
                        }
                        break;
                    }
                }
                // The parameters are nested as a JSON string inside the request rather than as an
                // object. With no matching preset, this string is "{}".
                data["VoiceParam"] = JsonConvert.SerializeObject(voiceParam);
                using (StreamWriter writer = new StreamWriter(datafile, false, Encoding.UTF8))
                {
                    writer.Write(JsonConvert.SerializeObject(data));
                    writer.Close();
                }

                var playerFolder = "PE";
                var playerExe = "PlayEngine.exe";
                // The 64-bit engine is chosen if the matched library reports 64-bit or if this
                // host process is 64-bit. LibraryNames is empty when engine discovery failed, which
                // leaves the choice to the host.
                if (LibraryNames.Where(item => item.EngineName == (string)data["Engine2"] && item.LibraryName == (string)data["Engine1"])
                .Select(item => item.Is64BitProcess).Count() > 0
                && LibraryNames.Where(item => item.EngineName == (string)data["Engine2"] && item.LibraryName == (string)data["Engine1"])
                .Select(item => item.Is64BitProcess).First()
                || Environment.Is64BitProcess)
                {
                    playerFolder = "PE64";
                    playerExe = "PlayEngine64.exe";
                }
                // If the engine is already running, it is told to play over HTTP on a fixed port
                // chosen by the engine picked above. Otherwise a new engine is started with the
                // temp file path as its argument.
                if (Process.GetProcessesByName((playerFolder == "PE64")? "PlayEngine64":"PlayEngine" ).Length != 0 )
                {
                    using (HttpRequestMessage request = new HttpRequestMessage())
                    {
                        // The 64-bit and 32-bit players listen on different ports, and the temp
                        // path is URL-escaped as a query value.
                        var port = playerFolder == "PE64" ? 35741 : 35740;
                        var url = string.Format("http://127.0.0.1:{0}/api/play?file={1}", port, Uri.EscapeDataString(datafile));
                        request.Method = HttpMethod.Get;
                        request.RequestUri = new Uri(url);
                        // The call blocks until headers arrive or the 10 second timeout expires.
                        // The body is then read and discarded.
                        var response = netclient.SendAsync(request,HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false).GetAwaiter().GetResult();
                        response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                    }
                }
                else{
                    // The player is started from a subfolder of the plugin assembly's directory,
                    // with the quoted temp path as its only argument. Its window is shown only in
                    // debug mode.
                    Process.Start(new ProcessStartInfo() {
                        FileName = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),playerFolder ?? "",playerExe ?? ""),
                        Arguments = "\"" + (datafile??"") + "\"",
                        CreateNoWindow = true,
                        UseShellExecute =true,
                        WorkingDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                        WindowStyle =(Data.DebugMode)? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden
                    });
                }
            }
            catch (Exception e)
            {
                YukarinetteLogger.Instance.Debug("[ERROR] 実行失敗2：" + e.Message);
            }

            YukarinetteLogger.Instance.Debug("end.");
        }
    }
}
