/*
 * Turns recognized text into a play request for a separate speech engine process. SpeechControl
 * first rereads three inputs when needed: a keyword CSV, a replacement dictionary and a preset
 * JSON file. Each is reread when it has not been read yet or when its write time differs from the
 * stored one. It then picks a voice style and numbers from the first matching keyword row and
 * rewrites the text through the dictionary. It writes every parameter as JSON to a temp file. A
 * running engine gets that file's path over local HTTP; otherwise a new engine is started with the
 * path as its argument. The three data lists are static, so all instances share them, while load
 * flags and timestamps belong to each instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.IO;
using System.Diagnostics;

using System.Reflection;
using Yukarinette.Distribution.Plugin.Core;
using Speech;
using System.Net.Http;
using System.Net;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http.Headers;

namespace Yukarinette.Distribution.Plugin
{
    /// <summary>
    /// Gets text from the base VoiceroidManager through the SpeechControl override; Dispose only
    /// releases the HTTP client.
    /// </summary>
    public class AI_KOHARU_Manager : VoiceroidManager, IDisposable
    {
        /// <summary>
        /// 判断用データリスト
        /// </summary>
        static List<CSVDataList> judgeDataList = new List<CSVDataList>();
        /// <summary>
        /// Key is the text to find, value is its replacement; filled from the dictionary file and
        /// applied to every utterance.
        /// </summary>
        static Dictionary<string, string> DicDataList = new Dictionary<string, string>();
        /// <summary>
        /// Presets from the JSON file; the play code casts each entry to JObject and reads its
        /// "Name" property.
        /// </summary>
        static List<object> ParamDataList = new List<object>();

        /// <summary>
        /// Stays empty if the engine list could not be fetched. In that case the 64-bit lookup in
        /// SpeechControl follows the host's bitness alone.
        /// </summary>
        static SpeechEngineInfo[] LibraryNames = new SpeechEngineInfo[0];
        /// <summary>
        /// Stays null if construction failed; the HTTP branch of SpeechControl then throws and its
        /// catch logs the error.
        /// </summary>
        HttpClient netclient = null;
        string _LibraryName = "";
        /// <summary>
        /// Per-instance load flags; each is set after the first read attempt, even one that failed.
        /// </summary>
        bool CSVloaded = false;
        bool Dicloaded = false;
        bool Jsonloaded = false;
        /// <summary>
        /// Last seen write times of the CSV, dictionary and JSON files, compared on each call to
        /// decide on a reread.
        /// </summary>
        DateTime dtUpdate = new DateTime(0);
       DateTime dtDicUpdate = new DateTime(0);
       DateTime dtJsonUpdate = new DateTime(0);
       /// <summary>
       /// Set by "@" utterances; while non-empty it overrides Data.VoiceStyle for later utterances.
       /// </summary>
       string State_VoiceStyle;

       public AI_KOHARU_Manager(string voiceroidName)
            : base(voiceroidName)
        {
            _LibraryName = voiceroidName;
            YukarinetteLogger.Instance.Debug("start.");
            try
            {
                // On failure the static array keeps its previous contents, empty at first.
                LibraryNames = global::Speech.SpeechController.GetAllSpeechEngine(true);
            }
            catch
            {
            }
            try
            {
                // These settings are process-wide, so they also apply to other HTTP users in the
                // host process.
                ServicePointManager.Expect100Continue = false;
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                ServicePointManager.DefaultConnectionLimit = 50;
                ServicePointManager.MaxServicePoints = 50;
                AppContext.SetSwitch("System.Net.Http.UseSocketsHttpHandler", true);
                AppContext.SetSwitch("System.Net.Http.SocketsHttpHandler.Http2Support", true);
            }
            catch { }
            try
            {
                netclient = new System.Net.Http.HttpClient();
                netclient.DefaultRequestHeaders.ExpectContinue = false;
                // Each request closes its connection instead of keeping it open for reuse.
                netclient.DefaultRequestHeaders.ConnectionClose = true;
                // A ten-second timeout; a send that runs longer throws, and the catch at the end
                // of SpeechControl logs it.
                netclient.Timeout = new TimeSpan(0, 0, 10);
            }
            catch { }

            YukarinetteLogger.Instance.Debug("end.");
        }

        public void Dispose()
        {
            try
            {
                netclient?.Dispose();
            }
            catch { }
        }
        /// <summary>
        /// しゃべらせる
        /// </summary>
        /// <param name="text"></param>
        /// <param name="Data"></param>
        protected override void SpeechControl(string text, ConfigData Data)
        {
            YukarinetteLogger.Instance.Debug("start. text=" + text);
            // The previous timestamps are kept so each file's current write time can be compared
            // with them below.
            DateTime saveTime = dtUpdate;
            DateTime saveDicTime = dtDicUpdate;
            DateTime saveJsonTime = dtJsonUpdate;
            try
            {
                FileInfo fi = new FileInfo(Data.CSVFile);
                // Falls back to the creation time if the write time cannot be read.
                try { dtUpdate = fi.LastWriteTime; }
                catch (Exception ex) { dtUpdate = fi.CreationTime; }
                // Reread when nothing has been loaded yet or the write time differs from the one
                // saved at entry.
                if(!CSVloaded || saveTime.ToFileTime() != dtUpdate.ToFileTime() )
                {
                    // Cleared before reading, so a read that fails partway leaves only the rows
                    // read so far.
                    judgeDataList.Clear();
                    StreamReader sr = null;
                    try
                    {
                        dtUpdate = saveTime;
                        // ファイルを開く
                        sr = new StreamReader(Data.CSVFile, Encoding.GetEncoding("Shift_JIS"));


                        // 末尾まで繰り返す
                        while (!sr.EndOfStream)
                        {
                            // CSVファイルの一行を読み込む
                            string line = sr.ReadLine();
                            // 読み込んだデータを","ごとに取得する
                            string[] values = line.Replace("\"", "").Split(',');

                            // 読み込んだ一行のデータ数が0か、1のときは行データを読み込まない
                            if (values.Length >= 2)
                            {
                                List<string> dataList = new List<string>(values);
                                // Padding keeps indexes 2 to 7 valid. For example, "完全,おはよう" gets
                                // an empty style and all default numbers.
                                while (dataList.Count < 9)
                                {
                                    dataList.Add("");
                                }

                                // リストに加える
                                CSVDataList row = new CSVDataList();
                                // Rows whose mode or keyword cell is empty are dropped.
                                if (!(String.IsNullOrEmpty(dataList[0]) || String.IsNullOrEmpty(dataList[1])))
                                {
                                    // RunMode 0 is kept for any other mode text but never matches.
                                    // 1 needs the whole text to equal the keyword, and 2 needs the
                                    // text to contain it.
                                    row.RunMode = 0;
                                    if (dataList[0].Trim() == "完全") { row.RunMode = 1; }
                                    if (dataList[0].Trim() == "一部") { row.RunMode = 2; }
                                    // Spaces are removed from the keyword, so exact matches
                                    // compare against the keyword without spaces.
                                    dataList[1] = dataList[1].Replace(" ", "");
                                    row.Keyword = dataList[1];
                                    row.StyleMode = dataList[2];
                                    row.Pitch = 0;
                                    row.Speed = 1;
                                    row.Accent = 1;
                                    row.Volume = 1;
                                    row.Quality = 1;
                                    // A failed TryParse writes 0, so each failed parse puts its
                                    // default back: an empty or non-numeric Speed cell gives 1.
                                    float.TryParse(dataList[3], out row.Pitch);
                                    if (!float.TryParse(dataList[4], out row.Speed)) { row.Speed = 1; }
                                    if (!float.TryParse(dataList[5], out row.Accent)) { row.Accent = 1; }
                                    if (!float.TryParse(dataList[6], out row.Volume)) { row.Volume = 1; }
                                    if (!float.TryParse(dataList[7], out row.Quality)) { row.Quality = 1; }
                                    judgeDataList.Add(row);
                                }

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
                            sr.Close();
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
                // The preset file is looked for beside the host executable, taken from the first
                // command-line argument.
                string cnf = Path.Combine(Path.GetDirectoryName(Environment.GetCommandLineArgs()[0]), "CeVIOPreset.json");
                FileInfo fi = new FileInfo(cnf);
                try { dtJsonUpdate = fi.LastWriteTime; }
                catch (Exception ex) { dtJsonUpdate = fi.CreationTime; }
                if (!Jsonloaded || saveJsonTime.ToFileTime() != dtJsonUpdate.ToFileTime())
                {
                    try
                    {
                        if (File.Exists(cnf))
                        {
                            using (StreamReader sr = new StreamReader(cnf, Encoding.UTF8))
                            {
                                // A file holding JSON null gives an empty list. A missing file
                                // leaves the previous list unchanged.
                                ParamDataList = JsonConvert.DeserializeObject<List<object>>(sr.ReadToEnd()) ?? new List<object>();
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("-------------------------------------");
                        Console.WriteLine("■エラー：" + e.Message);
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
                FileInfo fi = new FileInfo(Data.DicFile);
                try { dtDicUpdate = fi.LastWriteTime; }
                catch (Exception ex) { dtDicUpdate = fi.CreationTime; }
                // Same rule as for the CSV: reread when the dictionary is unread or its write time
                // changed.
                if (!Dicloaded || saveDicTime.ToFileTime() != dtDicUpdate.ToFileTime())
                {
                    DicDataList.Clear();
                    StreamReader sr = null;
                    try
                    {
                        dtDicUpdate = saveDicTime;
                        // ファイルを開く
                        sr = new StreamReader(Data.DicFile, Encoding.GetEncoding("Shift_JIS"));

                        // 末尾まで繰り返す
                        while (!sr.EndOfStream)
                        {
                            // CSVファイルの一行を読み込む
                            string line = sr.ReadLine();
                            // 読み込んだデータを","ごとに取得する
                            string[] values = line.Replace("\"", "").Split(',');

                            // Split always returns at least one element, so every line passes. A
                            // line "ABC" with no comma maps "ABC" to an empty string, which
                            // deletes it from the text.
                            if (values.Length >= 1)
                            {
                                List<string> dataList = new List<string>(values);
                                while (dataList.Count < 2)
                                {
                                    dataList.Add("");
                                }

                                // リストに加える
                                if (dataList[0] != "")
                                {
                                    // A repeated key takes the replacement of its later row.
                                    DicDataList[dataList[0]] = dataList[1];
                                }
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
                            sr.Close();
                    }
                    Dicloaded = true;
                }
            }
            catch (Exception ex)
            {
                YukarinetteLogger.Instance.Debug("[ERROR] Dic更新確認or読込失敗:" + ex.Message);
            }

            String msg = text;

            // Text starting with "@" only sets or clears the session voice style and is not
            // spoken.
            if (msg.Length > 0 && msg.Substring(0, 1) == "@")
            {
                if (msg == "@")
                {
                    State_VoiceStyle=null;
                    return ;
                }
                // A trailing "。" is dropped: "@happy。" gives "happy". "@。" gives an empty style,
                // so Data.VoiceStyle applies again.
                if (msg.Substring(msg.Length - 1, 1) == "。")
                {
                    State_VoiceStyle = msg.Substring(1, msg.Length - 2);
                }
                else
                {
                    State_VoiceStyle =msg.Substring(1, msg.Length - 1);
                }
                return ;
            }
            // An empty or null session style falls back to the configured style.
            string VoiceStyle = String.IsNullOrEmpty(State_VoiceStyle) ? Data.VoiceStyle : State_VoiceStyle;

            float Speed = Data.Speed;
            float Pitch = Data.Pitch;
            float Accent = Data.Accent;
            float Volume = Data.Volume;
            float Quality = Data.Quality;

            // Spaces are removed so the style compares with preset names, which also have their
            // spaces removed.
            VoiceStyle = VoiceStyle?.Replace(" ", "");

            int loop = 0;
            try
            {
                // Rows are checked in file order against the original text, before dictionary
                // replacement. The first match sets the style and all five numbers, and later rows
                // are ignored.
                lock (judgeDataList)
                {

                    foreach (CSVDataList item in judgeDataList)
                    {
                        loop++;
                        if (item.RunMode == 0)
                        {
                            continue;
                        }
                        else if (item.RunMode == 1 && msg == item.Keyword.TrimStart().TrimEnd()
                            ||
                            item.RunMode == 2 && msg.IndexOf(item.Keyword) >= 0
                        )
                        {
                            VoiceStyle = item.StyleMode;
                            Speed = item.Speed;
                            Pitch = item.Pitch;
                            Accent = item.Accent;
                            Volume = item.Volume;
                            Quality = item.Quality;
                            YukarinetteLogger.Instance.Debug("[INFO] 最終判断(" + loop + "行): " + "認識文字＝" + text);
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                YukarinetteLogger.Instance.Debug("[ERROR] 条件判断失敗(" + loop + "行):" + ex.Message);
                msg = text;
            }

            // Replacements run one after another, so a later pair also sees text produced by an
            // earlier pair. Their order is the dictionary's enumeration order.
            foreach (KeyValuePair<string, string> item in DicDataList)
            {
                text = text.Replace(item.Key, item.Value);
            }
            if (Data.FixEnglish)
            {
                // Romaji is turned into hiragana after dictionary replacement.
                text = RomaConvert.RomaToHira(text);
            }
            // The suffix is added after replacement, so the dictionary never changes it.
            text += Data.FixLastword;
            // For "A/B", [0] = "A" goes to Engine2 and [1] = "B" goes to Engine1. A name without
            // "/" makes [1] throw, and the catch below logs it.
            string[] LIB_NAME = _LibraryName.Split('/');


            try
            {
                // GetTempFileName creates an empty file at once; its path is what the engine
                // receives.
                string tempFile = Path.GetTempFileName();
                var param = new Dictionary<string, object>();
                param["Speed"] = Speed;
                // Shifts the pitch scale: 1 gives 0, 0 gives -0.5, 2 gives 0.5. The CSV default
                // pitch of 0 therefore sends -0.5.
                param["Pitch"] = Pitch / 2f - 0.5f;
                param["Accent"] = Accent;
                param["Volume"] = Volume;
                // Halves quality: the default 1 becomes 0.5.
                param["Quality"] = Quality / 2f;
                param["NoSettings"] = false;
                param["Text"] = text;
                param["Engine1"] = LIB_NAME[1];
                param["Engine2"] = LIB_NAME[0];

                YukarinetteLogger.Instance.Debug("[INFO] Style=" + VoiceStyle);
                var voiceParam = new Dictionary<string, object>();
                // Only the first preset whose name without spaces equals the style is used. With
                // no match, VoiceParam is an empty object.
                foreach (JObject preset in ParamDataList)
                {
                    YukarinetteLogger.Instance.Debug("[INFO] check Style=" + ((string)preset["Name"]).Replace(" ", "").Trim() + " <> " + VoiceStyle);
                    // Matches preset names with spaces removed. A null VoiceStyle matches no
                    // preset.
                    if (((string)preset["Name"]).Replace(" ", "").Trim() == VoiceStyle?.Trim())
                    {
                        foreach (KeyValuePair<string, JToken> item in preset)
                        {
                            YukarinetteLogger.Instance.Debug("[INFO] Style OK.,");
                            uint val = 0;
                            // Values that are not unsigned integers become 0: "50" gives 50, but
                            // "-5" or "0.5" give 0.
                            uint.TryParse(item.Value.ToString(), out val);
                            if (item.Key != "Name")
                                voiceParam[item.Key] = val;
                        }
                        break;
                    }
                }
                // VoiceParam is stored as a JSON string inside the outer JSON, so it is encoded
                // twice.
                param["VoiceParam"] = JsonConvert.SerializeObject(voiceParam);
                using (StreamWriter sw = new StreamWriter(tempFile, false, Encoding.UTF8))
                {
                    sw.Write(JsonConvert.SerializeObject(param));
                    sw.Close();
                }

                var PE = "PE";
                var EXE = "PlayEngine.exe";


                // Looks up the engine entry whose engine and library names match the two halves of
                // the plugin name.
                var list64 = (from item in LibraryNames where item.EngineName == LIB_NAME[0] && item.LibraryName == LIB_NAME[1] select item.Is64BitProcess);
                // && binds tighter than ||, so this reads (entry found and 64-bit) or host is
                // 64-bit; a 64-bit host always uses the 64-bit engine.
                if (list64.Count() > 0 && list64.First() || Environment.Is64BitProcess)
                {
                    PE = "PE64";
                    EXE = "PlayEngine64.exe";
                }

                // The running-process check and the port both follow the PE/EXE choice made
                // above.
                var processList = Process.GetProcessesByName(PE == "PE64" ? "PlayEngine64" : "PlayEngine");
                // A running engine of the chosen bitness gets the file path over HTTP; otherwise a
                // new engine process is started.
                if (processList.Length!=0)
                {
                    using (var httpReqMsg = new System.Net.Http.HttpRequestMessage())
                    {
                        var port = (PE == "PE64" ? 35741 : 35740);
                        // The temp path is escaped into the query string; the port is picked by
                        // the same bitness choice.
                        var url = string.Format("http://127.0.0.1:{0}/api/play?file={1}", port, Uri.EscapeDataString(tempFile));
                        httpReqMsg.Method = System.Net.Http.HttpMethod.Get;
                        httpReqMsg.RequestUri = new Uri(url);
                        // Blocks the calling thread until the response headers arrive or the
                        // ten-second timeout throws.
                        var http = netclient.SendAsync(httpReqMsg, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false).GetAwaiter().GetResult();
                        // The body is read and discarded, so the call returns only after the
                        // engine has answered.
                        http.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                    }
                }
                else
                {
                    Process process = new Process();
                    process.StartInfo.CreateNoWindow = true; //GUIによるウィンドウを表示しない
                    process.StartInfo.UseShellExecute = true; //プロセスの起動に OS のシェルを使用するかどうか
                    process.StartInfo.WorkingDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); //プロセスを起動するディレクトリ
                    process.StartInfo.WindowStyle = (Data.DebugMode ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden);
                    // The engine is started from the PE or PE64 folder beside the plugin assembly.
                    process.StartInfo.FileName = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), PE, EXE);
                    // The path is quoted so a temp folder with spaces stays one argument.
                    process.StartInfo.Arguments = "\"" + tempFile + "\"";
                    process.Start();
                }

            }
            catch (Exception ex)
            {
                // Catches failures anywhere in building, writing or sending, including a missing
                // engine, a bad name split or an HTTP timeout.
                YukarinetteLogger.Instance.Debug("[ERROR] 実行失敗2：" + ex.Message);
            }
            YukarinetteLogger.Instance.Debug("end.");
        }


    }
}
