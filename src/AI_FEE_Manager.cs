/*
 * Turns each recognized phrase into a playback request for an external player program.
 * SpeechControl first refreshes three tables from disk: trigger rows from the configured CSV, text
 * replacements from the dictionary file, and voice presets from a JSON file beside the host
 * executable. It then picks a voice style and five numeric settings, rewrites the text, writes
 * everything as JSON to a temporary file, and hands that file to a 32- or 64-bit player, either
 * over local HTTP or by starting the player. The tables are static and so shared by all instances,
 * while the loaded flags, timestamps and the style fixed by an "@" phrase belong to one instance.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Yukarinette.Distribution.Plugin.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;


namespace Yukarinette.Distribution.Plugin
{
    public class AI_FEE_Manager : VoiceroidManager, IDisposable
    {
        /// <summary>
        /// Trigger rows in file order; the first row whose keyword matches wins, so earlier rows
        /// take priority over later ones.
        /// </summary>
        private static List<CSVDataList> judgeDataList = new List<CSVDataList>();
        /// <summary>
        /// Replacement pairs applied to the spoken text in enumeration order. A repeated key takes
        /// the replacement of its later row.
        /// </summary>
        private static Dictionary<string, string> DicDataList = new Dictionary<string, string>();
        /// <summary>
        /// Each element must deserialize to a JSON object, because the playback step casts every
        /// element to JObject and a failed cast ends that call without playing.
        /// </summary>
        private static List<object> ParamDataList = new List<object>();
        /// <summary>
        /// Stays empty if the engine query throws, and the 64-bit check then follows the host's
        /// bitness alone.
        /// </summary>
        private static Speech.SpeechEngineInfo[] LibraryNames = new Speech.SpeechEngineInfo[0];
        private String _LibraryName = "";

        private HttpClient netclient = null;

        private DateTime dtUpdate = new DateTime(0);
        private DateTime dtDicUpdate = new DateTime(0);
        private DateTime dtJsonUpdate = new DateTime(0);

        /// <summary>
        /// These flags force the first read of each file, and each becomes true even when its read
        /// failed.
        /// </summary>
        private bool CSVloaded = false;
        private bool Dicloaded = false;
        private bool Jsonloaded = false;

        /// <summary>
        /// Style fixed by an "@" phrase; it is kept across calls until another "@" phrase changes
        /// or clears it, and it overrides Data.VoiceStyle whenever it is non-empty.
        /// </summary>
        private string State_VoiceStyle;

        public AI_FEE_Manager(string voiceroidName) : base(voiceroidName)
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
                // ServicePointManager settings are process-wide, so they also apply to other HTTP
                // code in the host; Tls12 is OR'ed in so that protocols already enabled stay on.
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
                // Each request closes its connection, and a player that does not answer within 10
                // seconds makes the send throw.
                netclient.DefaultRequestHeaders.ConnectionClose = true;
                netclient.Timeout = new TimeSpan(0, 0, 10);
            }
            catch
            {
            }

            YukarinetteLogger.Instance.Debug("end.");
        }

        /// <summary>
        /// Only the HTTP client is released, and any error from releasing it is swallowed.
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

        protected override void SpeechControl(string text, ConfigData Data)
        {
            YukarinetteLogger.Instance.Debug("start. text=" + text);

            // The previous timestamps are copied before the file checks overwrite the fields, so
            // each section can compare against the value held before this call.
            DateTime dtTmpUpdate = dtUpdate;
            DateTime dtTmpDicUpdate = dtDicUpdate;
            DateTime dtTmpJsonUpdate = dtJsonUpdate;

            // csv読込
            try
            {
                // A bad CSV path does not stop the method; the failure is logged and matching goes
                // on with whatever rows the list holds at that point.
                FileInfo f = new FileInfo(Data.CSVFile);
                try
                {
                    //更新日時判定
                    dtUpdate = f.LastWriteTime;
                }
                catch (System.Exception ex)
                {
                    dtUpdate = f.CreationTime;
                }

                if (!CSVloaded || dtTmpUpdate.ToFileTime() != dtUpdate.ToFileTime())
                {
                    // fileに変更されていたらreload
                    judgeDataList.Clear();
                    StreamReader st = null;
                    try
                    {
                        dtUpdate = dtTmpUpdate;
                        // The file is decoded as Shift_JIS, so it must be saved in that encoding
                        // for Japanese keywords to match.
                        st = new StreamReader(Data.CSVFile, Encoding.GetEncoding("Shift_JIS"));
                        while (!st.EndOfStream)
                        {
                            // Quotes are stripped before splitting on commas, so a quoted field
                            // that contains a comma becomes extra columns; padding to 9 lets short
                            // rows be indexed without error.
                            List<string> line = st.ReadLine().Replace("\"", "").Split(',').ToList();

                            while (line.Count < 9) line.Add("");

                            CSVDataList d = new CSVDataList();

                            if (string.IsNullOrEmpty(line[0]) || string.IsNullOrEmpty(line[1]))
                            {
                                // 未入力はスキップ
                                continue;
                            }
                            else
                            {
                                // Column 0 chooses the match mode: "完全" gives 1 (whole text equals
                                // keyword), "一部" gives 2 (keyword anywhere in the text), and
                                // anything else gives 0, which is stored but never matches.
                                d.RunMode = 0;
                                if (line[0].Trim() == "完全") d.RunMode = 1;
                                if (line[0].Trim() == "一部") d.RunMode = 2;

                                // 半角スペースを削除したものをトリガーに設定
                                line[1] = line[1].Replace(" ", "");
                                // Half-width spaces are removed from the keyword but not from the
                                // recognized text, so a keyword written "a b" only matches text
                                // containing "ab".
                                d.Keyword = line[1];
                                d.StyleMode = line[2];

                                // Defaults for blank or non-numeric columns; TryParse writes 0 on
                                // failure, so each failed parse puts its default back.
                                d.Pitch = 0;
                                d.Speed = 1f;
                                d.Accent = 1f;
                                d.Volume = 1f;
                                d.Quality = 1f;

                                // Columns 3 to 7 are pitch, speed, accent, volume and quality;
                                // column 8 is padded but never read.
                                float.TryParse(line[3], out d.Pitch); //音程
                                if (!float.TryParse(line[4], out d.Speed)) d.Speed = 1f; //速度
                                if (!float.TryParse(line[5], out d.Accent)) d.Accent = 1f; //抑揚
                                if (!float.TryParse(line[6], out d.Volume)) d.Volume = 1f;
                                if (!float.TryParse(line[7], out d.Quality)) d.Quality = 1f; //明瞭度

                                judgeDataList.Add(d);
                            }
                        }

                        YukarinetteLogger.Instance.Debug("[info]ファイルを読み込みました" + text);
                    }
                    catch (System.Exception ex)
                    {
                        YukarinetteLogger.Instance.Debug("[ERROR] ファイル読み込み失敗 " + ex.Message);
                    }
                    finally
                    {
                        if (st != null)
                            st.Close();
                    }
                    // The flag is set even after a read error, and rows added before the error
                    // stay in the list.
                    CSVloaded = true;
                }
            }
            catch (System.Exception ex)
            {
                YukarinetteLogger.Instance.Debug("[ERROR] CSV更新確認or読込失敗:" + ex.Message);
            }

            // json読込
            try
            {
                // The presets file is looked for beside the host executable, taken from the first
                // command-line argument, not beside this plugin.
                string fn = Path.Combine(Path.GetDirectoryName(Environment.GetCommandLineArgs()[0]), "CeVIOPreset.json");
                FileInfo f = new FileInfo(fn);
                try
                {
                    //更新日時判定
                    dtJsonUpdate = f.LastWriteTime;
                }
                catch (System.Exception ex)
                {
                    dtJsonUpdate = f.CreationTime;
                }

                if (!Jsonloaded || dtTmpJsonUpdate.ToFileTime() != dtJsonUpdate.ToFileTime())
                {
                    try
                    {
                        // A missing file leaves ParamDataList as it was and a JSON null becomes an
                        // empty list; a parse error goes to the console, not the log, and also
                        // keeps the previous list.
                        if (File.Exists(fn))
                        {
                            using (StreamReader sr = new StreamReader(fn, Encoding.UTF8))
                            {
                                // fileに変更されていたらreload

                                ParamDataList = JsonConvert.DeserializeObject<List<object>>(sr.ReadToEnd()) ?? new List<object>();
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("-------------------------------------");
                        Console.WriteLine("■エラー：" + e.Message);
                    }
                    // This is set even for a missing or unreadable file, so the file is read again
                    // only after its timestamp changes.
                    Jsonloaded = true;
                }
            }
            catch (System.Exception ex)
            {
                YukarinetteLogger.Instance.Debug("[ERROR] JSON更新確認or読込失敗:" + ex.Message);
            }

            // Dic読込
            try
            {
                FileInfo f = new FileInfo(Data.DicFile);
                try
                {
                    //更新日時判定
                    dtDicUpdate = f.LastWriteTime;
                }
                catch (System.Exception ex)
                {
                    dtDicUpdate = f.CreationTime;
                }

                if (!Dicloaded || dtTmpDicUpdate.ToFileTime() != dtDicUpdate.ToFileTime())
                {
                    // fileに変更されていたらreload
                    DicDataList.Clear();
                    StreamReader st = null;
                    try
                    {
                        dtDicUpdate = dtTmpDicUpdate;
                        // The same Shift_JIS and quote-stripping rules as the CSV apply; only the
                        // first two columns are used.
                        st = new StreamReader(Data.DicFile, Encoding.GetEncoding("Shift_JIS"));
                        while (!st.EndOfStream)
                        {
                            List<string> line = st.ReadLine().Replace("\"", "").Split(',').ToList();
                            while (line.Count < 2) line.Add("");

                            if (line[0] != "")
                            {
                                DicDataList[line[0]] = line[1];
                            }
                        }

                        YukarinetteLogger.Instance.Debug("[info]ファイルを読み込みました" + text);
                    }
                    catch (System.Exception ex)
                    {
                        YukarinetteLogger.Instance.Debug("[ERROR] ファイル読み込み失敗 " + ex.Message);
                    }
                    finally
                    {
                        if (st != null)
                            st.Close();
                    }
                    Dicloaded = true;
                }
            }
            catch (System.Exception ex)
            {
                YukarinetteLogger.Instance.Debug("[ERROR] Dic更新確認or読込失敗:" + ex.Message);
            }

            // 認識した音声テキストを変数に格納
            string judgeText = text;

            // A phrase starting with "@" is a command, not speech: it sets or clears the fixed
            // style and returns without playing. "@" clears it, "@Calm。" and "@Calm" both store
            // "Calm", and "@。" stores an empty string, which acts like a clear because an empty
            // value falls back to Data.VoiceStyle.
            if (judgeText.Length > 0 && judgeText.Substring(0, 1) == "@")
            {
                // 現在のVoiceStyleを固定する

                if (judgeText == "@")
                {
                    // null設定
                    State_VoiceStyle = null;
                }
                else if (judgeText.Substring(judgeText.Length - 1, 1) == "。")
                {
                    // 文末「。」を削除した文字列
                    State_VoiceStyle = judgeText.Substring(1, judgeText.Length - 2);
                }
                else
                {
                    // 設定文言
                    State_VoiceStyle = judgeText.Substring(1, judgeText.Length - 1);
                }

                return;
            }

            // The configured values are the starting point; the fixed style outranks
            // Data.VoiceStyle, and a matching trigger row below outranks both.
            string tst_VoiceStyle = string.IsNullOrEmpty(State_VoiceStyle) ? Data.VoiceStyle : State_VoiceStyle;
            float tst_Speed = Data.Speed;
            float tst_Pitch = Data.Pitch;
            float tst_Accent = Data.Accent;
            float tst_Volume = Data.Volume;
            float tst_Quality = Data.Quality;

            // Spaces are removed so that the style can equal preset names, which are stripped the
            // same way before comparing.
            tst_VoiceStyle = tst_VoiceStyle?.Replace(" ", "");

            // 特定ワードで設定変更
            int cnt = 0;
            try
            {
                lock (judgeDataList)
                {
                    foreach (CSVDataList dl in judgeDataList)
                    {
                        cnt++;
                        if (dl.RunMode != 0) //0は空白
                        {
                            // Exact mode needs the whole recognized text to equal the keyword, so
                            // text ending in "。" does not match a keyword without it; partial mode
                            // matches the keyword anywhere in the text.
                            if ((dl.RunMode == 1 && judgeText == dl.Keyword.TrimStart().TrimEnd()) ||  // Trimが効いていない場合は、行頭行末の半角空白を除去してチェック
                                (dl.RunMode == 2 && judgeText.IndexOf(dl.Keyword) >= 0))
                            {
                                // A style taken from a row is not space-stripped, so it must be
                                // written without inner spaces to match a preset.
                                tst_VoiceStyle = dl.StyleMode;

                                // A match replaces all five numbers, not only the cells filled in
                                // that row; blank cells carry the row defaults, pitch 0 and 1 for
                                // the rest.
                                tst_Speed = dl.Speed;
                                tst_Pitch = dl.Pitch;
                                tst_Accent = dl.Accent;
                                tst_Volume = dl.Volume;
                                tst_Quality = dl.Quality;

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
                // Matching runs on judgeText, and the spoken text is the original text variable, so
                // triggers never see the dictionary or romaji changes.
                judgeText = text;
            }

            // Replacements run one after another, so later pairs see the output of earlier ones:
            // if A→B is enumerated before B→C, an A ends up as C.
            foreach (KeyValuePair<string, string> pair in DicDataList)
            {
                text = text.Replace(pair.Key, pair.Value);
            }

            // ローマ字→ひらがな
            if (Data.FixEnglish)
            {
                text = RomaConvert.RomaToHira(text);
            }

            // The suffix is appended after the dictionary and romaji steps, so neither of them
            // rewrites it.
            text += Data.FixLastword;

            // For a name "X/Y", Engine2 becomes X and Engine1 becomes Y; a name without a slash
            // makes index 1 throw below, and the catch ends the call before anything plays.
            string[] engineAndLibrary = _LibraryName.Split('/');

            try
            {
                // GetTempFileName creates a new empty file, which is overwritten below with the
                // request JSON; its path is what the player receives.
                var filepath = Path.GetTempFileName();

                Dictionary<string, object> data = new Dictionary<string, object>();
                data["Speed"] = tst_Speed; //Speed
                // Pitch is remapped before sending: 1 becomes 0, 0 becomes -0.5 and 2 becomes 0.5;
                // quality is halved, so the default 1 is sent as 0.5.
                data["Pitch"] = tst_Pitch / 2 - 0.5f; //Pitch
                data["Accent"] = tst_Accent; //Accent
                data["Volume"] = tst_Volume; //Volume
                data["Quality"] = tst_Quality / 2;
                data["NoSettings"] = false;
                data["Text"] = text; //text
                data["Engine1"] = engineAndLibrary[1];
                data["Engine2"] = engineAndLibrary[0];

                YukarinetteLogger.Instance.Debug("[INFO] Style=" + tst_VoiceStyle);

                Dictionary<string, object> voiceParam = new Dictionary<string, object>();

                // Only the first preset whose Name matches is used. Every preset needs a string
                // Name; without one the Replace call throws and the call ends in the outer catch.
                foreach (JObject Param in ParamDataList)
                {
                    YukarinetteLogger.Instance.Debug("[INFO] check Style=" + ((string)Param["Name"]).Replace(" ", "").Trim() + " <> " + tst_VoiceStyle);
                    if (((string)Param["Name"]).Replace(" ", "").Trim() == tst_VoiceStyle?.Trim())
                    {
                        foreach (KeyValuePair<string, JToken> set in Param)
                        {
                            YukarinetteLogger.Instance.Debug("[INFO] Style OK.,");

                            //多分UINT型
                            {
                                // Each non-Name value goes through its text form into an unsigned
                                // integer: "50" gives 50, while "-1", "1.5" or any non-number
                                // gives 0.
                                uint value = 0;
                                uint.TryParse(set.Value.ToString(), out value);
                                if (set.Key != "Name")
                                {
                                    voiceParam[set.Key] = value;
                                }
                            }
                        }
                        break;
                    }
                }

                // The preset map is serialized separately and stored as a JSON string inside the
                // request, so VoiceParam arrives as text, not as a nested object; with no matching
                // preset it is "{}".
                data["VoiceParam"] = JsonConvert.SerializeObject(voiceParam);

                using (StreamWriter sw = new StreamWriter(filepath, false, Encoding.UTF8))
                {
                    sw.Write(JsonConvert.SerializeObject(data));
                    sw.Close();
                }

                string playerFolder = "PE";
                string exe = "PlayEngine.exe";

                // The 64-bit player is chosen when the first engine entry matching Engine2 and
                // Engine1 reports a 64-bit process, or whenever the host itself runs as 64-bit;
                // otherwise the 32-bit player is used.
                if ((LibraryNames.Where(item => item.EngineName == (string)data["Engine2"]
                    && item.LibraryName == (string)data["Engine1"]).Select(item => item.Is64BitProcess)).Count() > 0
                    && (LibraryNames.Where(item => item.EngineName == (string)data["Engine2"]
                    && item.LibraryName == (string)data["Engine1"]).Select(item => item.Is64BitProcess)).First()
                    || System.Environment.Is64BitProcess)
                {
                    playerFolder = "PE64";
                    exe = "PlayEngine64.exe";
                }

                // The running-process check and the port follow the player chosen above. A
                // player already running is reached over HTTP on 35741 (64-bit) or 35740;
                // otherwise a new one is started with the file path.
                if (Process.GetProcessesByName(playerFolder == "PE64" ? "PlayEngine64" : "PlayEngine").Length > 0)
                {
                    using (var request = new HttpRequestMessage())
                    {
                        int port = playerFolder == "PE64" ? 35741 : 35740;

                        var url = string.Format("http://127.0.0.1:{0}/api/play?file={1}", port, Uri.EscapeDataString(filepath));
                        request.Method = HttpMethod.Get;
                        request.RequestUri = new Uri(url);
                        // This blocks until the player answers; the body is read and discarded,
                        // and a timeout or a null client throws into the catch below.
                        netclient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false).GetAwaiter().GetResult().Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                    }
                }
                else
                {
                    // The player is started from a subfolder beside this plugin's assembly, with
                    // the quoted temp path as its only argument, and its window shows only in
                    // debug mode.
                    Process.Start(
                        new ProcessStartInfo()
                        {
                            FileName = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), playerFolder ?? "", exe ?? ""),
                            Arguments = "\"" + (filepath ?? "") + "\"",
                            CreateNoWindow = true,
                            UseShellExecute = true,
                            WorkingDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                            WindowStyle = Data.DebugMode ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden
                        });
                }
            }
            catch (Exception ex)
            {
                YukarinetteLogger.Instance.Debug("[ERROR] 実行失敗2：" + ex.Message);
            }
            YukarinetteLogger.Instance.Debug("end.");
        }
    }

}
