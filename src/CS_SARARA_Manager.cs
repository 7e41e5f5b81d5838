/*
 * Turns one recognized phrase into a request for an external playback helper. SpeechControl first
 * reloads three shared tables: voice rules from the configured CSV, word replacements from the
 * dictionary CSV, and style presets from CeVIOPreset.json beside the host executable. It then
 * handles '@' style commands and takes a style and five voice values from the first matching rule.
 * Next it rewrites the text and writes everything as JSON to a temp file. That file's path goes
 * over HTTP to a running PlayEngine helper, or becomes the argument of a newly started one; the
 * HTTP path uses the client the constructor sets up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Diagnostics;
using Yukarinette.Distribution.Plugin.Core;

using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;



using Speech;
using System.Reflection;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Yukarinette.Distribution.Plugin
{
    /// <summary>
    /// The static tables are shared by every instance and refilled from within SpeechControl. The
    /// per-instance fields hold the library name, the HTTP client, the load flags and the '@' style
    /// state.
    /// </summary>
    public class CS_SARARA_Manager : VoiceroidManager, IDisposable
    {
        // CSVデータを保管

        private static List<CSVDataList> judgeDataList = new List<CSVDataList>();
        /// <summary>
        /// Word-to-replacement pairs from the dictionary CSV, applied one after another with
        /// string.Replace, so the output of one pair can be matched again by a later pair.
        /// </summary>
        private static Dictionary<string, string> DicDataList = new Dictionary<string, string>();
        /// <summary>
        /// Preset objects from CeVIOPreset.json; a preset is chosen by its Name and its other
        /// properties become voice parameters. When the file does not exist, the previous list
        /// stays in place.
        /// </summary>
        private static List<Object> ParamDataList = new List<Object>();
        /// <summary>
        /// Engines reported by SpeechController, used only to choose between the 32-bit and 64-bit
        /// helper; each new instance's constructor replaces it.
        /// </summary>
        private static Speech.SpeechEngineInfo[] LibraryNames = new Speech.SpeechEngineInfo[0];
        /// <summary>
        /// Holds the host-given name, such as "CeVIO/さとうささら". SpeechControl splits it at '/' and
        /// needs both halves. Each instance keeps its own.
        /// </summary>
        private string _LibraryName = "";

        /// <summary>
        /// Used only when a helper process is already running; if creating it failed it stays null,
        /// and that playback path then fails inside SpeechControl's catch.
        /// </summary>
        HttpClient netclient;

        /// <summary>
        /// Each flag turns true once a read of its file has been attempted, even a failed one;
        /// while a flag is false the file is read whatever its time stamp.
        /// </summary>
        bool CSVloaded = false;
        bool Dicloaded = false;
        bool Jsonloaded = false;
        /// <summary>
        /// Time stamps compared with each file's current LastWriteTime to decide on a reload; they
        /// start at DateTime(0).
        /// </summary>
        DateTime dtUpdate = new DateTime(0);
        DateTime dtDicUpdate = new DateTime(0);
        DateTime dtJsonUpdate = new DateTime(0);
        /// <summary>
        /// 現在使用中のスタイル
        /// </summary>
        string State_VoiceStyle = null;


        /// <summary>
        /// コンストラクタ
        /// </summary>
        public CS_SARARA_Manager(string voiceroidName)
            : base(voiceroidName)
        {
            _LibraryName = voiceroidName;
            YukarinetteLogger.Instance.Debug("start.");

            try
            {
                // If the engine list cannot be fetched, LibraryNames stays empty and every later
                // playback attempt follows the host's bitness.
                LibraryNames = global::Speech.SpeechController.GetAllSpeechEngine(true);
            }
            catch
            {

            }

            // These ServicePointManager and AppContext settings apply to the whole process, not
            // just this instance, and any failure setting them is ignored.
            try
            {
                ServicePointManager.Expect100Continue = false;
                // The |= adds TLS 1.2 to the enabled protocols without removing the others.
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
                netclient = new HttpClient();
                netclient.DefaultRequestHeaders.ExpectContinue = false;
                // ConnectionClose asks for the connection to be closed after each request, so
                // every HTTP playback call opens a new one.
                netclient.DefaultRequestHeaders.ConnectionClose = true;
                netclient.Timeout = new TimeSpan(0, 0, 10);       // 10秒タイムアウト
            }
            catch
            {

            }
            YukarinetteLogger.Instance.Debug("end.");
        }

        /// <summary>
        /// Releases the HttpClient; after this the HTTP playback path can no longer succeed.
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
        /// 音声合成処理を実行する
        /// </summary>
        /// <param name="text"></param> 読み上げテキスト
        /// <param name="Data"></param> 設定データ
        protected override void SpeechControl(string text, ConfigData Data)
        {
            YukarinetteLogger.Instance.Debug("start. text=" + text);

            // Saved before the checks below overwrite the stored times, so each file's current
            // time can be compared with the one held before this call.
            DateTime dtPrevUpdate = dtUpdate;
            DateTime dtPrevDicUpdate = dtDicUpdate;
            DateTime dtPrevJsonUpdate = dtJsonUpdate;

            // CSV更新確認
            try
            {
                // An empty or null path makes the FileInfo constructor throw; the outer catch logs
                // it, the rule list keeps its old contents and CSVloaded stays false.
                FileInfo fjudge = new FileInfo(Data.CSVFile);

                try
                {
                    dtUpdate = fjudge.LastWriteTime;
                }
                catch (Exception ex)
                {
                    dtUpdate = fjudge.CreationTime;
                }
                if (CSVloaded == false || dtPrevUpdate.ToFileTime() != dtUpdate.ToFileTime())
                {
                    // The shared list is emptied before reading, so a read that fails partway
                    // leaves only the rows read before the failure.
                    judgeDataList.Clear();
                    StreamReader sr = null;
                    try
                    {
                        dtUpdate = dtPrevUpdate;

                        sr = new StreamReader(
                          Data.CSVFile, Encoding.GetEncoding("Shift_JIS"));

                        while (!sr.EndOfStream)
                        {
                            // Quotes are removed and the line is split on every comma, so a field
                            // cannot hold a comma; short rows such as "一部,おはよう" are padded to nine
                            // columns so the fixed indexes below exist.
                            List<string> CsvList = sr.ReadLine().Replace("\"", "").Split(',').ToList();
                            while (CsvList.Count < 9)
                            {
                                CsvList.Add("");
                            }
                            CSVDataList cd = new CSVDataList();
                            // A row needs both a mode and a keyword. A mode other than 完全 or 一部
                            // keeps RunMode 0, and matching skips that rule.
                            if (CsvList[0] != ""
                            && CsvList[1] != "")
                            {
                                cd.RunMode = 0;
                                if (CsvList[0].Trim() == "完全")
                                {
                                    cd.RunMode = 1;
                                }
                                if (CsvList[0].Trim() == "一部")
                                {
                                    cd.RunMode = 2;
                                }
                                // Spaces are removed from the keyword, so " こん にちは" is stored as
                                // "こんにちは".
                                CsvList[1] = CsvList[1].Replace(" ", "");
                                cd.Keyword = CsvList[1];
                                cd.StyleMode = CsvList[2];
                                cd.Pitch = 0F;
                                cd.Speed = 1F;
                                cd.Accent = 1F;
                                cd.Volume = 1F;
                                cd.Quality = 1F;
                                // TryParse writes 0 when it fails, so a blank or non-numeric
                                // column gets the value set above back. For example, an empty
                                // Speed column sends speed 1. Parsing follows the current culture.
                                float.TryParse(CsvList[3], out cd.Pitch);
                                if (!float.TryParse(CsvList[4], out cd.Speed)) cd.Speed = 1F;
                                if (!float.TryParse(CsvList[5], out cd.Accent)) cd.Accent = 1F;
                                if (!float.TryParse(CsvList[6], out cd.Volume)) cd.Volume = 1F;
                                if (!float.TryParse(CsvList[7], out cd.Quality)) cd.Quality = 1F;
                                judgeDataList.Add(cd);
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
                    CSVloaded = true;
                }
            }
            catch (Exception ex)
            {
                YukarinetteLogger.Instance.Debug("[ERROR] CSV更新確認or読込失敗:" + ex.Message);
            }


            // Json更新確認
            try
            {
                // The preset file is looked up in the folder of the host executable (the first
                // command-line argument), not in this plugin's own folder.
                String JsonFilePath = Path.Combine(Path.GetDirectoryName(Environment.GetCommandLineArgs()[0]), "CeVIOPreset.json");
                FileInfo fjsoninfo = new FileInfo(JsonFilePath);

                try
                {
                    dtJsonUpdate = fjsoninfo.LastWriteTime;
                }
                catch (Exception ex)
                {
                    dtJsonUpdate = fjsoninfo.CreationTime;
                }
                if (Jsonloaded == false || dtPrevJsonUpdate.ToFileTime() != dtJsonUpdate.ToFileTime())
                {
                    try
                    {
                        if (File.Exists(JsonFilePath))
                        {
                            using (StreamReader jsonfile = new StreamReader(JsonFilePath, Encoding.UTF8))
                            {
                                // Objects in the JSON array come back as JObject items; a file
                                // whose content is null gives an empty list.
                                ParamDataList = JsonConvert.DeserializeObject<List<Object>>(jsonfile.ReadToEnd()) ?? new List<Object>();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Read errors go to the console rather than the plugin log, and
                        // ParamDataList keeps its previous contents.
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

            // Dic更新確認
            try
            {
                // A null or empty DicFile makes FileInfo throw here; the outer catch logs it and
                // the replacement table is left as it was.
                FileInfo fdic = new FileInfo(Data.DicFile);

                try
                {
                    dtDicUpdate = fdic.LastWriteTime;
                }
                catch (Exception ex)
                {
                    dtDicUpdate = fdic.CreationTime;
                }
                if (Dicloaded == false || dtPrevDicUpdate.ToFileTime() != dtDicUpdate.ToFileTime())
                {
                    DicDataList.Clear();
                    StreamReader sr = null;
                    try
                    {
                        dtDicUpdate = dtPrevDicUpdate;
                        sr = new StreamReader(
                          Data.DicFile, Encoding.GetEncoding("Shift_JIS"));
                        while (!sr.EndOfStream)
                        {
                            // Each row is word then replacement; a row with only a word gets an
                            // empty replacement, so that word is deleted from the spoken text.
                            List<string> CsvList = sr.ReadLine().Replace("\"", "").Split(',').ToList();
                            while (CsvList.Count < 2)
                            {
                                CsvList.Add("");
                            }
                            if (CsvList[0] != "")
                            {
                                // A repeated word takes the replacement of its later row.
                                DicDataList[CsvList[0]] = CsvList[1];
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
                    Dicloaded = true;
                }
            }
            catch (Exception ex)
            {
                YukarinetteLogger.Instance.Debug("[ERROR] Dic更新確認or読込失敗:" + ex.Message);
            }


            // 条件による文字置き換え
            string judgeText = text;
            // Text starting with '@' is a style command, not speech: it sets or clears
            // State_VoiceStyle and returns without playing anything.
            if (judgeText.Length > 0 && judgeText.Substring(0, 1) == "@")
            {
                // A lone '@' clears the style so Data.VoiceStyle applies again.
                if (judgeText == "@")
                {
                    State_VoiceStyle = null;
                    return;
                }
                else if (judgeText.Substring(judgeText.Length - 1, 1) == "。")
                {
                    // A trailing '。' is dropped, so "@怒り。" sets the style "怒り"; "@。" gives an
                    // empty style, which acts like clearing it.
                    State_VoiceStyle = judgeText.Substring(1, judgeText.Length - 2);
                }
                else
                {
                    State_VoiceStyle = judgeText.Substring(1, judgeText.Length - 1);
                }
                return;
            }


            // A style set by '@' overrides the configured one. The five voice values start from
            // the configuration and change only when a rule matches.
            string pVoiceStyle = String.IsNullOrEmpty(State_VoiceStyle) ? Data.VoiceStyle : State_VoiceStyle;
            float FP_Speed = Data.Speed;
            float FP_Pitch = Data.Pitch;
            float FP_Accent = Data.Accent;
            float FP_Volume = Data.Volume;
            float FP_Quality = Data.Quality;

            // Spaces are removed only from the '@' or configured style; a style taken from a rule
            // below keeps its inner spaces, and its ends are trimmed only when presets are
            // compared.
            pVoiceStyle = pVoiceStyle?.Replace(" ", "");

            // Counts rules in the list, not lines of the file, since rows with an empty mode or
            // keyword were never added.
            int tmpLineNum = 0;
            try
            {
                lock (CS_SARARA_Manager.judgeDataList)
                {
                    // Rules are tried in file order and the first match wins, replacing the style
                    // and all five values together. Matching uses judgeText, the text before
                    // dictionary replacement.
                    foreach (CSVDataList cd in CS_SARARA_Manager.judgeDataList)
                    {
                        tmpLineNum++;
                        if (cd.RunMode == 0)
                        {
                            continue;
                        }
                        else if (cd.RunMode == 1 && judgeText == cd.Keyword.TrimStart().TrimEnd())
                        {
                            // Exact mode: the whole text must equal the keyword, so keyword "はい"
                            // matches "はい" but not "はいはい"; partial mode below also matches "はいはい".
                            pVoiceStyle = cd.StyleMode;
                            FP_Speed = cd.Speed;
                            FP_Pitch = cd.Pitch;
                            FP_Accent = cd.Accent;
                            FP_Volume = cd.Volume;
                            FP_Quality = cd.Quality;
                            YukarinetteLogger.Instance.Debug("[INFO] 最終判断(" + tmpLineNum + "行): 認識文字＝" + text);
                            break;
                        }
                        else if (cd.RunMode == 2 && judgeText.IndexOf(cd.Keyword) >= 0)
                        {
                            pVoiceStyle = cd.StyleMode;
                            FP_Speed = cd.Speed;
                            FP_Pitch = cd.Pitch;
                            FP_Accent = cd.Accent;
                            FP_Volume = cd.Volume;
                            FP_Quality = cd.Quality;
                            YukarinetteLogger.Instance.Debug("[INFO] 最終判断(" + tmpLineNum + "行): 認識文字＝" + text);
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                YukarinetteLogger.Instance.Debug("[ERROR] 条件判断失敗(" + tmpLineNum + "行):" + ex.Message);
                judgeText = text;
            }

            // 辞書ファイルによる文字置き換え
            foreach (KeyValuePair<String, String> dic in DicDataList)
            {
                text = text.Replace(dic.Key, dic.Value);
            }

            // 英語変換
            if (Data.FixEnglish == true)
            {
                text = RomaConvert.RomaToHira(text);
            }
            // FixLastword is appended after the optional conversion, to every spoken line; an
            // empty setting adds nothing.
            text = text + Data.FixLastword;

            // 最後に末尾文字列追加


            string[] engineAndLibrary = _LibraryName.Split('/');

            // A library name without '/' makes engineAndLibrary[1] throw inside this try, so the
            // call is logged below and nothing is played.
            try
            {
                var data = new Dictionary<string, object>();
                // GetTempFileName creates an empty file in the temp folder; the JSON request is
                // written over it and its path is what the helper receives.
                string tmpFilePath = Path.GetTempFileName();

                data["Speed"] = FP_Speed;
                // Pitch is mapped by p/2 − 0.5: the configured default 1 sends 0, a rule's default
                // 0 sends −0.5, and 2 sends 0.5.
                data["Pitch"] = (FP_Pitch / 2) - 0.5f;
                data["Accent"] = FP_Accent;
                data["Volume"] = FP_Volume;
                // Quality is halved: 1 sends 0.5 and the configured default 0 sends 0.
                data["Quality"] = FP_Quality / 2;
                data["NoSettings"] = false;
                data["Text"] = text;
                // For "CeVIO/さとうささら", Engine1 is "さとうささら" and Engine2 is "CeVIO".
                data["Engine1"] = engineAndLibrary[1];
                data["Engine2"] = engineAndLibrary[0];
                YukarinetteLogger.Instance.Debug("[INFO] Style=" + pVoiceStyle);
                Dictionary<string, object> VoiceParam = new Dictionary<string, object>();
                // Each element must be a JObject with a string Name. Any other element type, or a
                // missing Name, throws and ends the call in the catch below.
                foreach (JObject preset in ParamDataList)
                {
                    YukarinetteLogger.Instance.Debug("[INFO] check Style=" + ((string)preset["Name"]).Replace(" ", "").Trim() + " <> " + pVoiceStyle);
                    if (((string)preset["Name"]).Replace(" ", "").Trim() == pVoiceStyle?.Trim())
                    {
                        foreach (var item in preset)
                        {
                            YukarinetteLogger.Instance.Debug("[INFO] Style OK.,");
                            UInt32 tmpValue = 0;
                            // Every property except Name is stored as an unsigned integer, and
                            // values that fail to parse become 0. For example,
                            // {"Name":"happy","A":"70","B":-5} gives A=70 and B=0.
                            UInt32.TryParse(item.Value.ToString(), out tmpValue);
                            if (item.Key != "Name")
                            {
                                VoiceParam[item.Key] = tmpValue;
                            }
                        }
                        break;
                    }
                }
                // VoiceParam is stored as a JSON string inside the request, so it is encoded
                // twice; with no matching preset it is "{}".
                data["VoiceParam"] = JsonConvert.SerializeObject(VoiceParam);

                using (var jsonFile = new System.IO.StreamWriter(tmpFilePath, false, System.Text.Encoding.UTF8))
                {
                    jsonFile.Write(JsonConvert.SerializeObject(data));
                    jsonFile.Close();
                }

                String PlayEngineType = "PE";
                String PlayEngineName = "PlayEngine.exe";
                // Finds the reported engine whose engine and library names both match this voice
                // and takes its Is64BitProcess flag.
                var LibFlag = (LibraryNames.Where(item => { return (item.EngineName == (string)data["Engine2"] && item.LibraryName == (string)data["Engine1"]); })).Select(item => { return item.Is64BitProcess; });
                // The 64-bit helper is chosen when that flag is true or the host itself is 64-bit;
                // only a 32-bit host with an unlisted or unflagged library uses the 32-bit one.
                if ((LibFlag.Count() > 0 && LibFlag.First()) || Environment.Is64BitProcess)
                {
                    PlayEngineType = "PE64";
                    PlayEngineName = "PlayEngine64.exe";
                }

                // A helper that is already running is told about the file over HTTP. Otherwise a
                // new helper starts with the file path as its argument. Both the process name
                // checked here and the port follow the helper chosen above.
                if (Process.GetProcessesByName(PlayEngineType == "PE64" ? "PlayEngine64" : "PlayEngine").Length > 0)
                {
                    //GET送信
                    using (HttpRequestMessage request = new HttpRequestMessage())
                    {
                        int portno = PlayEngineType == "PE64" ? 35741 : 35740;
                        // The temp path is escaped so it arrives as a single query value.
                        string url = String.Format("http://127.0.0.1:{0}/api/play?file={1}", portno, Uri.EscapeDataString(tmpFilePath));
                        request.Method = HttpMethod.Get;
                        request.RequestUri = new System.Uri(url);
                        // Blocks until the response headers arrive within the ten-second timeout;
                        // a timeout, a connection failure or a null client is logged by the catch
                        // below.
                        var response = netclient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false).GetAwaiter().GetResult();
                        // 非同期応答待ち(読み上げ中は待つ）
                        response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                    } ;
                }
                else
                {
                    // A new helper is started without waiting for it to finish. Its executable is
                    // taken from the PE or PE64 folder next to this plugin's assembly, and
                    // DebugMode shows its window.
                    Process.Start(
                    new ProcessStartInfo()
                    {
                        FileName = System.IO.Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), PlayEngineType, PlayEngineName),
                        Arguments = "\"" + tmpFilePath + "\"",
                        CreateNoWindow = true,
                        UseShellExecute = true,
                        WorkingDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                        WindowStyle = Data.DebugMode ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden
                    });
                }
            }
            catch (Exception ex)
            {
                // Any failure while building the request or reaching the helper is only logged,
                // and the call returns without speech.
                YukarinetteLogger.Instance.Debug("[ERROR] 実行失敗2：" + ex.Message);
            }

            YukarinetteLogger.Instance.Debug("end.");
        }
    }
}
