/*
 * Reads a line of recognised speech, chooses a voice style and parameters for it, and starts
 * playback in a separate player program. On each call, SpeechControl first reloads whichever of
 * three files has a new timestamp: the CSV rule list, the JSON preset list and the replacement
 * word list. It then handles an "@" speaker command or applies the first rule that matches the
 * text. Next it rewrites the text with the word list, romaji conversion and the configured ending.
 * The result is written as JSON to a temp file, and the path is passed to PlayEngine.exe or
 * PlayEngine64.exe, either as a start argument or by a local HTTP request.
 */
using Speech;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using Yukarinette.Distribution.Plugin.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Yukarinette.Distribution.Plugin
{
    public class CS_ONE_Manager : VoiceroidManager ,IDisposable
    {
        // CsvList
        static List<CSVDataList> judgeDataList = new List<CSVDataList>();

        /// <summary>
        /// Keyed by the text to replace. A duplicate key in the word list takes the replacement of
        /// its later row.
        /// </summary>
        static Dictionary<string, string> DicDataList = new Dictionary<string, string>();

        /// <summary>
        /// Presets parsed from CeVIOPreset.json, each expected to be a JSON object with a "Name"
        /// key; the whole list is replaced on each successful reload.
        /// </summary>
        static List<object> ParamDataList = new List<object>();

        /// <summary>
        /// Last seen file times, starting at tick 0 so they always differ from a real file time on
        /// the first check.
        /// </summary>
        private DateTime dtUpdate = new DateTime(0);
        private DateTime dtDicUpdate = new DateTime(0);
        private DateTime dtJsonUpdate = new DateTime(0);

        /// <summary>
        /// False until the first load attempt, which forces a load on the first call even when the
        /// timestamps compare equal.
        /// </summary>
        private bool CSVloaded;
        private bool Dicloaded;
        private bool Jsonloaded;


        //change speacher
        private String State_VoiceStyle;

        /// <summary>
        /// Stays empty if the engine query throws, and the 32/64-bit lookup before playback then
        /// follows the host alone.
        /// </summary>
        static Speech.SpeechEngineInfo[] LibraryNames = new Speech.SpeechEngineInfo[0];

        /// <summary>
        /// Per instance, so each manager keeps the name used to split "engine/library".
        /// </summary>
        string _LibraryName = "";

        /// <summary>
        /// Shared for every play request; the constructor leaves it null if creating it throws.
        /// </summary>
        System.Net.Http.HttpClient netclient;



        public CS_ONE_Manager(string voiceroidName) :
         base(voiceroidName)
        {
            // Expected to hold "engine/library", for example "CeVIO/ONE"; SpeechControl splits it
            // at '/'.
            _LibraryName = voiceroidName;

            YukarinetteLogger.Instance.Debug("start.");

            try
            {

                // Each entry carries engine name, library name and bitness, and these pick between
                // the 32-bit and 64-bit player later.
                LibraryNames = global::Speech.SpeechController.GetAllSpeechEngine(true);
            }
            catch { }
            try
            {

                // ダウンロード時のセキュリティ接続を強制します
                System.Net.ServicePointManager.Expect100Continue = false;
                // The |= adds TLS 1.2 without turning off protocols that are already enabled;
                // these ServicePointManager settings apply to the whole process.
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
                System.Net.ServicePointManager.DefaultConnectionLimit = 50; // 通信数上限を大きく
                System.Net.ServicePointManager.MaxServicePoints = 50; // 通信数上限を大きく
                AppContext.SetSwitch("System.Net.Http.UseSocketsHttpHandler", true);
                AppContext.SetSwitch("System.Net.Http.SocketsHttpHandler.Http2Support", true);
            }
            catch { }
            try
            {
                // With a 10-second timeout, a player that never answers makes the request throw,
                // and the outer catch in SpeechControl logs it.
                netclient = new HttpClient();
                netclient.DefaultRequestHeaders.ExpectContinue = false;
                netclient.DefaultRequestHeaders.ConnectionClose = true;
                netclient.Timeout = new TimeSpan(0, 0, 10);
            }
            catch { }

            YukarinetteLogger.Instance.Debug("end.");
        }

        public void Dispose()
        {
            try
            {
                netclient?.Dispose(); // Release Http Client
            }
            catch { }

        }


        /// <summary>
        /// 読み上げ処理を行います。
        /// </summary>
        /// <param name="text">読み上げ文章。</param>
        /// <param name="Data">設定情報。</param>
        protected override void SpeechControl(string text, ConfigData Data)
        {
            YukarinetteLogger.Instance.Debug("start. text=" + text);

            // Snapshots of the stored times, taken before they are overwritten, so each file's new
            // time can be compared with its old one.
            DateTime tmpCSVupdate = dtUpdate;
            DateTime tmpDicUpdate = dtDicUpdate;
            DateTime tmpJsonUpdate = dtJsonUpdate;

            // csv chk
            try
            {
                FileInfo csvfi = new FileInfo(Data.CSVFile);
                try
                {
                    dtUpdate = csvfi.LastWriteTime;
                }
                catch (Exception)
                {

                    dtUpdate = csvfi.CreationTime;
                }


                // Reloads when nothing has been loaded yet or when the file time changed; a failed
                // read still sets CSVloaded, so the next call reloads only if the time changes.
                if ( (!CSVloaded) || (tmpCSVupdate.ToFileTime() != dtUpdate.ToFileTime()) )
                {
                    judgeDataList.Clear();
                    StreamReader sr = null;
                    try
                    {
                        dtUpdate = tmpCSVupdate;
                        // The rule file must be Shift_JIS; a file in another encoding loads
                        // without error but Japanese keywords will not match.
                        sr = new StreamReader(Data.CSVFile, Encoding.GetEncoding("Shift_JIS"));
                        while (!sr.EndOfStream)
                        {
                            // Quotes are dropped before the comma split, so a quoted cell that
                            // contains a comma is still split. Padding to nine cells lets short
                            // rows use the defaults below.
                            var line = sr.ReadLine().Replace("\"", "").Split(',').ToList();
                            while (line.Count < 9) line.Add("");
                            CSVDataList row = new CSVDataList();
                            // Rows with an empty mode cell or an empty keyword cell are skipped
                            // completely.
                            if (!string.IsNullOrEmpty(line[0]) && !string.IsNullOrEmpty(line[1]))
                            {
                                row.RunMode = 0;
                                // Any mode other than 完全 (exact) or 一部 (partial) leaves RunMode 0,
                                // which keeps the row in the list but the matcher never applies
                                // it.
                                if (line[0].Trim() == "完全") row.RunMode = 1;
                                if (line[0].Trim() == "一部") row.RunMode = 2;
                                // Only half-width spaces are removed, so a keyword " こんにちは" is
                                // stored as "こんにちは".
                                line[1] = line[1].Replace(" ", ""); //半角全角OK
                                row.Keyword = line[1];
                                row.StyleMode = line[2];
                                row.Pitch = 0;
                                row.Speed = 1;
                                row.Accent = 1;
                                row.Volume = 1;
                                row.Quality = 1;
                                // TryParse writes 0 on failure, so an empty or bad cell gets the
                                // default set above back. For example, an empty speed cell
                                // yields speed 1.
                                float.TryParse(line[3], out row.Pitch);
                                if (!float.TryParse(line[4], out row.Speed)) row.Speed = 1;
                                if (!float.TryParse(line[5], out row.Accent)) row.Accent = 1;
                                if (!float.TryParse(line[6], out row.Volume)) row.Volume = 1;
                                if (!float.TryParse(line[7], out row.Quality)) row.Quality = 1;


                                judgeDataList.Add(row);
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
                        if (sr != null) sr.Close();
                    }
                    CSVloaded = true;

                }



            }
            catch (Exception ex)
            {

                YukarinetteLogger.Instance.Debug("[ERROR] CSV更新確認or読込失敗:" + ex.Message);

            }

            //json chk
            try
            {
                // The preset file is looked for beside the host executable, not beside this
                // plugin's assembly.
                string pFilename = Path.Combine(Path.GetDirectoryName(Environment.GetCommandLineArgs()[0]),"CeVIOPreset.json"); //parameter file

                FileInfo jsonfi = new FileInfo(pFilename);
                try
                {
                    dtJsonUpdate = jsonfi.LastWriteTime;
                }
                catch (Exception)
                {

                    dtJsonUpdate = jsonfi.CreationTime;
                }


                if ((!Jsonloaded) || (tmpJsonUpdate.ToFileTime() != dtJsonUpdate.ToFileTime()))
                {
                    try
                    {
                        // If the file is missing, the previous presets stay in use and Jsonloaded
                        // is still set.
                        if (File.Exists(pFilename))
                        {
                            using (StreamReader sr = new StreamReader(pFilename, System.Text.Encoding.UTF8))
                            {

                                // JSON ObjectをC#用変数へ反映する
                                ParamDataList = JsonConvert.DeserializeObject<List<object>>(sr.ReadToEnd()) ?? new List<object>();
                            }
                        }
                    }
                    catch (Exception ex)
                    {

                        Console.WriteLine("-------------------------------------");
                        Console.WriteLine("■エラー：" + ex.Message);
                    }

     
                    // Set even after a parse error, so a broken file is read again only after its
                    // time changes.
                    Jsonloaded = true;

                }



            }
            catch (Exception ex)
            {

                YukarinetteLogger.Instance.Debug("[ERROR] JSON更新確認or読込失敗:" + ex.Message);

            }


            //dic chk
            try
            {
                FileInfo dicfi = new FileInfo(Data.DicFile);
                try
                {
                    dtDicUpdate = dicfi.LastWriteTime;
                }
                catch (Exception)
                {

                    dtDicUpdate = dicfi.CreationTime;
                }


                if ((!Dicloaded) || (tmpDicUpdate.ToFileTime() != dtDicUpdate.ToFileTime()))
                {
                    DicDataList.Clear();
                    StreamReader sr = null;
                    try
                    {
                        dtDicUpdate = tmpDicUpdate;
                        sr = new StreamReader(Data.DicFile, Encoding.GetEncoding("Shift_JIS"));
                        while (!sr.EndOfStream)
                        {
                            // Each line is "text,replacement"; a line without a comma gets an
                            // empty replacement, so that text is deleted.
                            var line = sr.ReadLine().Replace("\"", "").Split(',').ToList();
                            while (line.Count < 2) line.Add("");

                            // An empty key is skipped, because String.Replace throws on an empty
                            // search string.
                            if (line[0] != "")
                            {

                                DicDataList[line[0]] = line[1];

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
                        if (sr != null) sr.Close();
                    }
                    Dicloaded = true;

                }



            }
            catch (Exception ex)
            {

                YukarinetteLogger.Instance.Debug("[ERROR] Dic更新確認or読込失敗:" + ex.Message);

            }


            // Rules and the speaker command are tested on the raw recognised text, before the word
            // list changes it.
            var judgeText = text;  //判定用元データ

            // 話者切り替え指示語
            if (judgeText.Length > 0 && judgeText.Substring(0, 1) == "@" )
            {
                // A lone "@" clears the speaker override, and later lines fall back to the
                // configured style. Like every "@" command, it is not spoken.
                if (judgeText == "@")
                {
                    State_VoiceStyle = null;
                    return;
                }

                // The recognizer's trailing "。" is cut off, so "@ABC。" sets the style "ABC". "@。"
                // sets an empty style, which behaves like a cleared one.
                if (judgeText.Substring(judgeText.Length - 1, 1) == "。" )
                {
                    State_VoiceStyle = judgeText.Substring(1, judgeText.Length - 2);
                }
                else
                {
                    State_VoiceStyle = judgeText.Substring(1, judgeText.Length - 1);
                }
                return;
            }






            //判定
            string voiceStyle = string.IsNullOrEmpty(State_VoiceStyle) ? Data.VoiceStyle: State_VoiceStyle;
            // These configured values are used unless a rule matches; a matching rule replaces all
            // five values and the style together.
            float speed = Data.Speed;
            float pitch = Data.Pitch;
            float accent = Data.Accent;
            float volume = Data.Volume;
            float quality = Data.Quality;


            // 話者指定生パラメータ
            voiceStyle = voiceStyle?.Replace(" ", "");

            // Counts the rules visited, so the log shows the position of the rule that matched or
            // failed.
            int CheckLine = 0;
            try

            {
                lock (judgeDataList)
                {

                    foreach (var rule in judgeDataList)
                    {
                        CheckLine++;
                        // Rules in mode 0 are passed over, but they still count toward CheckLine.
                        if (rule.RunMode != 0)
                        {


                            // An exact rule needs the whole text to equal the keyword, for example
                            // keyword "はい" matches "はい" but not "はい。".
                            if (rule.RunMode == 1 && judgeText == rule.Keyword.TrimStart().TrimEnd())
                            { // 完全一致
                                voiceStyle = rule.StyleMode;
                                speed = rule.Speed;
                                pitch = rule.Pitch;
                                accent = rule.Accent;
                                volume = rule.Volume;
                                quality = rule.Quality;

                                YukarinetteLogger.Instance.Debug("[INFO] 最終判断(" + CheckLine.ToString() + "行): 認識文字＝" + text);

                                break;

                            }

                            // A partial rule matches anywhere in the text, so keyword "猫" fires
                            // for "黒猫です".
                            if (rule.RunMode == 2 && judgeText.IndexOf(rule.Keyword) >= 0)
                            {// 一部一致
                                voiceStyle = rule.StyleMode;
                                speed = rule.Speed;
                                pitch = rule.Pitch;
                                accent = rule.Accent;
                                volume = rule.Volume;
                                quality = rule.Quality;

                                YukarinetteLogger.Instance.Debug("[INFO] 最終判断(" + CheckLine.ToString() + "行): 認識文字＝" + text);

                                break;

                            }


                        }

                    }

                }


            }
            catch (Exception ex)
            {

                YukarinetteLogger.Instance.Debug("[ERROR] 条件判断失敗(" + CheckLine.ToString() + "行):" + ex.Message);
                // After a failure, any values that were already set stay in effect.
                judgeText = text; //元データに置き換え
            }


            //# *** Dicとマッチする場合は置換する
            foreach (var entry in DicDataList)
            {

                // Replacements run one after another on the growing result, so an entry can
                // rewrite text that an earlier entry has produced.
                text = text.Replace(entry.Key, entry.Value);

            }



            // *** 変換処理
            // ローマ字 -> ひらがな
            if (Data.FixEnglish)
            {
                // Runs after the word list, so word-list keys must be written in the text's romaji
                // spelling, not in the converted hiragana.
                text = RomaConvert.RomaToHira(text);
            }

            // 最終文字（文尾に指定文章を付与）
            text = text + Data.FixLastword;
            // "CeVIO/ONE" yields ["CeVIO", "ONE"]. A name without '/' makes index 1 throw below,
            // the error is logged and nothing is spoken.
            var engineAndLibrary = _LibraryName.Split('/');


            // 音声生成
            try
            {
                // GetTempFileName creates an empty file under a unique name; the player reads the
                // request from it by this path.
                string path = Path.GetTempFileName();

                Dictionary<string, object> data = new Dictionary<string, object>();
                data.Add("Speed", speed);
                // Maps the stored pitch onto the player's scale: 1 becomes 0 and 0 (a rule's
                // default) becomes -0.5.
                data.Add("Pitch", pitch / 2 - 0.5f);
                data.Add("Accent", accent);
                data.Add("Volume", volume);
                // Halved, so the default quality of 1 is sent as 0.5.
                data.Add("Quality", quality / 2);
                data.Add("NoSettings", false);
                data.Add("Text", text);
                // The parts are swapped: Engine1 gets the library ("ONE") and Engine2 gets the
                // engine ("CeVIO").
                data.Add("Engine1", engineAndLibrary[1]);
                data.Add("Engine2", engineAndLibrary[0]);


                YukarinetteLogger.Instance.Debug("[INFO] Style=" + voiceStyle);

                var vp = new Dictionary<string, object>();
                // A null style matches no preset.
                foreach (JObject preset in ParamDataList)
                {
                    YukarinetteLogger.Instance.Debug("[INFO] check Style=" + ((string)preset["Name"]).Replace(" ", "").Trim() + " <> " + voiceStyle);

                    // Both sides are compared without spaces, so a preset "Name": "A B" matches
                    // the style "AB". The first preset that matches wins.
                    if (((string)preset["Name"]).Replace(" ", "").Trim() == voiceStyle?.Trim())
                    {
                        foreach (var pair in preset)
                        {
                            YukarinetteLogger.Instance.Debug("[INFO] Style OK.,");
                            uint value = 0;
                            // Values that are not unsigned integers become 0, for example "50"
                            // gives 50 and "0.5" or "-1" gives 0.
                            uint.TryParse(pair.Value.ToString(), out value);
                            if (pair.Key != "Name") vp[pair.Key] = value;
                        }

                        break;

                    }
                }

                // Stored as a JSON string, so the file has JSON text nested inside a JSON field,
                // "{}" when no preset matched.
                data.Add("VoiceParam", JsonConvert.SerializeObject(vp));


                using (var writer = new StreamWriter(path, false, Encoding.UTF8))
                {
                    writer.Write(JsonConvert.SerializeObject(data));
                    writer.Close();
                }


                string exePath = "PE";
                string exeName = "PlayEngine.exe";

                // Finds the engine entry with the same engine and library names and collects its
                // bitness flag.
                var hit = LibraryNames.Where(item => item.EngineName == (string)data["Engine2"] && item.LibraryName == (string)data["Engine1"]).Select(item => item.Is64BitProcess);

                // Read as (a match reports 64-bit) OR (the host is 64-bit); a 64-bit host
                // therefore always picks PE64.
                if (hit.Count() > 0 && hit.First() || Environment.Is64BitProcess)
                {
                    exePath = "PE64";
                    exeName = "PlayEngine64.exe";
                }
                // With no player of that bitness running, a new one is started with the file as
                // its argument. Otherwise the running one is asked to play the file.
                if (Process.GetProcessesByName(exePath == "PE64" ? "PlayEngine64" : "PlayEngine").Length == 0)
                {
                    //ProcessStartInfo
                    var proc = new ProcessStartInfo()
                    {
                        FileName = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), exePath, exeName),
                        Arguments = "\"" + path + "\"",
                        CreateNoWindow = true,
                        UseShellExecute = true,

                        WorkingDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                        WindowStyle = Data.DebugMode ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden
                    };
                    //Process.Startにひとつの引数としてProcessStartInfoのインスタンスを指定する
                    Process.Start(proc);
                }
                else
                {
                    //http
                    using (var req = new HttpRequestMessage())
                    {
                        // The 64-bit player listens on 35741 and the 32-bit one on 35740, both on
                        // loopback only.
                        int listenPort = exePath == "PE64" ? 35741 : 35740;
                        string url = $"http://127.0.0.1:{listenPort}/api/play?file={Uri.EscapeDataString(path)}";
                        req.Method = HttpMethod.Get;
                        req.RequestUri = new Uri(url);
                        // Blocks until the response has been read in full, so speech requests
                        // reach the player one at a time from this thread.
                        var res = netclient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false).GetAwaiter().GetResult();
                        res.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();

                    }
                }


            }
            catch (Exception ex)
            {

                // Any failure from file writing to the HTTP call ends here, and that line is not
                // spoken.
                YukarinetteLogger.Instance.Debug("[ERROR] 実行失敗2：" + ex.Message);

            }



            YukarinetteLogger.Instance.Debug("end.");

        }

    }
}
