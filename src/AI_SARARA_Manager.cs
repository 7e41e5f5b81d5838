/*
 * Turns each recognized phrase into a speech request for an external play engine. Every call first
 * reloads three shared inputs when their write times change: a Shift_JIS rule CSV, a preset JSON
 * beside the host executable, and a Shift_JIS replacement dictionary. A phrase starting with "@"
 * only sets or clears a sticky voice style. Any other phrase takes its style and parameters from
 * the first matching CSV rule, then gets dictionary replacements, optional romaji conversion and a
 * suffix. The result is written as JSON into a temp file, and that file's path goes either to a
 * running engine over local HTTP or to a newly started engine process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Windows;
using Speech;
using Yukarinette.Distribution.Plugin.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Yukarinette.Distribution.Plugin
{
    public class AI_SARARA_Manager : VoiceroidManager, IDisposable
    {
        /// <summary>
        /// Stays null if construction fails in the constructor; the later send then throws inside
        /// the playback try block, so that phrase is logged as a failure and not played.
        /// </summary>
        HttpClient netclient = null;
        /// <summary>
        /// These four fields are static, so every instance shares them, and a reload by one
        /// instance replaces the data that all instances read.
        /// </summary>
        private static List<CSVDataList> judgeDataList = new List<CSVDataList>();
        private static Dictionary<string, string> DicDataList = new Dictionary<string, string>();
        private static List<object> ParamDataList = new List<object>();
        private static SpeechEngineInfo[] LibraryNames = new SpeechEngineInfo[0];
        private string _LibraryName = "";
        /// <summary>
        /// Zero stamps, together with the loaded flags below, make the first call load every file
        /// whatever its time is.
        /// </summary>
        private DateTime dtUpdate = new DateTime(0);
        private DateTime dtDicUpdate = new DateTime(0);
        private DateTime dtJsonUpdate = new DateTime(0);
        bool CSVloaded = false;
        bool Dicloaded = false;
        bool Jsonloaded = false;
        private string State_VoiceStyle = null; //前回判断時のVoiceStyle（@文字で始まる文字列変換の継続用）

        public AI_SARARA_Manager(string voiceroidName) : base(voiceroidName)
        {
            // _LibraryName にはPlugin名が入っている。
            _LibraryName = voiceroidName;

            YukarinetteLogger.Instance.Debug("start.");

            try
            {
                // If this fails, LibraryNames stays empty and the LINQ query over it in
                // SpeechControl finds nothing, so the host's bitness alone picks the engine.
                LibraryNames = SpeechController.GetAllSpeechEngine(true);
            }catch(Exception)
            {

            }
            try
            {
                // These ServicePointManager settings are process-wide; Tls12 is OR'd in so that
                // protocols already enabled stay on.
                System.Net.ServicePointManager.Expect100Continue = false;
                System.Net.ServicePointManager.SecurityProtocol =
                System.Net.ServicePointManager.SecurityProtocol |
                System.Net.SecurityProtocolType.Tls12; // Tls12       3072 
                System.Net.ServicePointManager.DefaultConnectionLimit = 50;
                System.Net.ServicePointManager.MaxServicePoints = 50;
                AppContext.SetSwitch("System.Net.Http.UseSocketsHttpHandler", true);
                AppContext.SetSwitch("System.Net.Http.SocketsHttpHandler.Http2Support", true);
            }
            catch (Exception)
            {

            }
            try
            {
                // ConnectionClose makes each request use a fresh connection, and the 10-second
                // timeout bounds how long a play request can block the speech call.
                this.netclient = new HttpClient();
                this.netclient.DefaultRequestHeaders.ExpectContinue = false;
                this.netclient.DefaultRequestHeaders.ConnectionClose = true;
                this.netclient.Timeout = new TimeSpan(0, 0, 10);
            }
            catch (Exception)
            {

            }

            YukarinetteLogger.Instance.Debug("end.");
        }

        public void Dispose()
        {
            try
            {
                this.netclient?.Dispose();
            }
            catch(Exception)
            {
            }
        }

        protected override void SpeechControl(string text, ConfigData Data)
        {
            YukarinetteLogger.Instance.Debug("start. text=" + text);

            // The previous stamps are kept so the fresh ones read below can be compared against
            // them.
            DateTime dtPrevUpdate = dtUpdate;
            DateTime dtPrevDicUpdate = dtDicUpdate;
            DateTime dtPrevJsonUpdate = dtJsonUpdate;

            //CSV更新判断
            try
            {
                FileInfo fileInfo = new FileInfo(Data.CSVFile);
                try
                {
                    // If reading the last write time throws, the creation time is used as the
                    // stamp instead.
                    dtUpdate = fileInfo.LastWriteTime;
                }
                catch (Exception)
                {
                    dtUpdate = fileInfo.CreationTime;
                }
                // Reloads when nothing has been loaded yet or when the file time differs from the
                // stored stamp; ToFileTime compares the two at file-time resolution.
                if (!CSVloaded || dtPrevUpdate.ToFileTime() != dtUpdate.ToFileTime())
                {
                    // The list is cleared before reading, so a read failure partway leaves only
                    // the rows read before the failure.
                    judgeDataList.Clear();
                    StreamReader sr = null;
                    try
                    {
                        dtUpdate = dtPrevUpdate;
                        sr = new StreamReader(Data.CSVFile, Encoding.GetEncoding("Shift_JIS"));
                        while (!sr.EndOfStream)
                        {
                            // Quotes are stripped before splitting on commas, so a quoted field
                            // that contains a comma is still split into two fields.
                            string[] Tmpdata = sr.ReadLine().Replace("\"", "").Split(',');
                            List<string> data = Tmpdata.ToList();
                            // Padding to nine fields lets the code below index data[0] through
                            // data[7] on short lines without a range error.
                            while (data.Count < 9) //データ個数が足りない場合は、ブランクデータで追加
                            {
                                data.Add("");
                            }
                            CSVDataList row = new CSVDataList();
                            // Rows lacking a mode or a keyword are skipped; a row whose mode is
                            // neither value checked below keeps RunMode 0, is stored, but never
                            // matches.
                            if (!String.IsNullOrEmpty(data[0]) && !String.IsNullOrEmpty(data[1]))
                            {
                                row.RunMode = 0;
                                // 完全 selects whole-phrase equality (mode 1) and 一部 selects
                                // substring matching (mode 2).
                                if (data[0].Trim() == "完全")
                                {
                                    row.RunMode = 1;
                                }
                                if (data[0].Trim() == "一部")
                                {
                                    row.RunMode = 2;
                                }
                                // Spaces are removed from the keyword, so a keyword written as "a
                                // b" matches text containing "ab".
                                data[1] = data[1].Replace(" ", "");
                                row.Keyword = data[1];
                                row.StyleMode = data[2];
                                row.Pitch = 0.0f;
                                row.Speed = 1.0f;
                                row.Accent = 1.0f;
                                row.Volume = 1.0f;
                                row.Quality = 1.0f;
                                // TryParse writes 0 when it fails, so a blank or bad field gets the
                                // default set above back; for example, an empty speed field makes
                                // the speed 1.
                                float.TryParse(data[3], out row.Pitch);
                                // Each field is parsed with the current culture, and a failed
                                // parse restores 1.0 for that parameter.
                                if (!float.TryParse(data[4], out row.Speed)) row.Speed = 1.0f;
                                if (!float.TryParse(data[5], out row.Accent)) row.Accent = 1.0f;
                                if (!float.TryParse(data[6], out row.Volume)) row.Volume = 1.0f;
                                if (!float.TryParse(data[7], out row.Quality)) row.Quality = 1.0f;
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
                        if(sr != null)
                        {
                            sr.Close();
                        }
                    }
                    CSVloaded = true;
                }
            }
            catch(Exception ex)
            {
                YukarinetteLogger.Instance.Debug("[ERROR] CSV更新確認or読込失敗:" + ex.Message);
            }
            //JSON判断
            try
            {
                // The path is beside the host executable (the first command-line argument), not
                // beside this plugin's assembly.
                string JsonPath = System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(Environment.GetCommandLineArgs()[0]),
                    "CeVIOPreset.json");
                FileInfo fileInfo = new FileInfo(JsonPath);
                try
                {
                    dtJsonUpdate = fileInfo.LastWriteTime;
                }
                catch (Exception)
                {
                    dtJsonUpdate = fileInfo.CreationTime;
                }

                if (!Jsonloaded || dtPrevJsonUpdate.ToFileTime() != dtJsonUpdate.ToFileTime())
                {
                    try
                    {
                        // If the file is missing, the previous preset list is kept.
                        if (System.IO.File.Exists(JsonPath))
                        {
                            using (var reader = new System.IO.StreamReader(JsonPath, System.Text.Encoding.UTF8))
                            {
                                // A JSON null document deserializes to null, which is replaced by
                                // an empty list; each JSON object in the array becomes a JObject.
                                ParamDataList = JsonConvert.DeserializeObject<List<object>>(reader.ReadToEnd()) ?? new List<object>();
                            }
                        }
                    }
                    catch (Exception x)
                    {
                        Console.WriteLine("-------------------------------------");
                        Console.WriteLine("■エラー：" + x.Message);
                    }

                    // Set even after a parse error, so a broken file is not read again until its
                    // write time changes.
                    Jsonloaded = true;
                }
            }
            catch (Exception ex)
            {
                YukarinetteLogger.Instance.Debug("[ERROR] JSON更新確認or読込失敗:" + ex.Message);
            }
            // 辞書ファイル更新判断
            try
            {
                FileInfo dicFileInfo = new FileInfo(Data.DicFile);
                try
                {
                    dtDicUpdate = dicFileInfo.LastWriteTime;
                }
                catch (Exception)
                {
                    dtDicUpdate = dicFileInfo.CreationTime;
                }
                if (!Dicloaded || dtPrevDicUpdate.ToFileTime() != dtDicUpdate.ToFileTime())
                {
                    DicDataList.Clear();
                    StreamReader sr = null;
                    try
                    {
                        dtDicUpdate = dtPrevDicUpdate;
                        sr = new StreamReader(Data.DicFile, Encoding.GetEncoding("Shift_JIS"));
                        while (!sr.EndOfStream)
                        {
                            string[] Tmpdata = sr.ReadLine().Replace("\"", "").Split(',');
                            List<string> data = Tmpdata.ToList();
                            while (data.Count < 2) //データ個数が足りない場合は、ブランクデータで追加
                            {
                                data.Add("");
                            }
                            // Lines with an empty first field are ignored; a missing second field
                            // maps the key to an empty string, which deletes that key wherever it
                            // appears in the text.
                            if (data[0] != "")
                            {
                                // A repeated key takes the replacement of its later row.
                                DicDataList[data[0]] = data[1];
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
                        if(sr != null)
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
            string worktext = text;
            // A phrase starting with "@" is a style command and is never spoken. For example,
            // "@happy。" stores "happy" with the trailing 。 dropped, "@happy" stores the same, and
            // "@" alone clears the stored style.
            if (worktext.Length > 0 && worktext.Substring(0, 1) == "@")
            {
                if (worktext == "@")
                {
                    State_VoiceStyle = null;
                    return;
                }
                else
                {
                    if (worktext.Substring(worktext.Length - 1, 1) == "。")
                    {
                        State_VoiceStyle = worktext.Substring(1, worktext.Length - 2);
                    }
                    else
                    {
                        State_VoiceStyle = worktext.Substring(1, worktext.Length - 1);
                    }
                    return;
                }
            }

            // A stored style wins over the configured style until it is cleared; "@。" stores an
            // empty string, which falls back to the configured style.
            string style = String.IsNullOrEmpty(State_VoiceStyle) ? Data.VoiceStyle : State_VoiceStyle;
            float speed = Data.Speed;
            float pitch = Data.Pitch;
            float accent = Data.Accent;
            float volume = Data.Volume;
            float quality = Data.Quality;

            // スペース除去
            style = style?.Replace(" ", "");

            // cnt counts the rules checked, so the logs show which row matched or where matching
            // failed.
            int cnt = 0;
            try
            {
                // Rules are matched against the text as recognized, before dictionary replacement,
                // romaji conversion or the suffix are applied.
                lock(judgeDataList)
                {
                    foreach (CSVDataList rule in judgeDataList)
                    {
                        cnt++;
                        if (rule.RunMode != 0)
                        {
                            // The first matching row in file order wins and replaces the style and
                            // all five parameters, so a rule's blank fields become the defaults
                            // rather than the configured values.
                            if ((rule.RunMode == 1 && worktext == rule.Keyword.TrimStart().TrimEnd()) ||
                                (rule.RunMode == 2 && worktext.IndexOf(rule.Keyword) >= 0))
                            {
                                style = rule.StyleMode;
                                speed = rule.Speed;
                                pitch = rule.Pitch;
                                accent = rule.Accent;
                                volume = rule.Volume;
                                quality = rule.Quality;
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
                worktext = text;
            }

            //辞書置き換え
            foreach (KeyValuePair<string, string> item in DicDataList)
            {
                // Replacements run in dictionary enumeration order on the already replaced text,
                // so one entry's output can be matched by a later key.
                text = text.Replace(item.Key, item.Value);
            }

            //英語読み置き換え
            if (Data.FixEnglish)
            {
                text = RomaConvert.RomaToHira(text);
            }

            //無理やり誤読み対応
            text = text + Data.FixLastword;

            // The plug-in name is expected to look like "engine/library"; with no "/",
            // engineAndLibrary[1] throws and nothing is played.
            string[] engineAndLibrary = _LibraryName.Split('/');

            //再生エンジン実行
            try
            {
                // GetTempFileName creates an empty file with a unique name, which is then
                // overwritten with the request below.
                string filePath = System.IO.Path.GetTempFileName();

                Dictionary<string, object> valuesPEAPI = new Dictionary<string, object>();
                valuesPEAPI["Speed"] = speed;
                // Pitch and quality are rescaled for the engine: pitch 1.0 becomes 0.0, pitch 0.0
                // becomes -0.5, and quality 1.0 becomes 0.5.
                valuesPEAPI["Pitch"] = pitch / 2 - 0.5f;
                valuesPEAPI["Accent"] = accent;
                valuesPEAPI["Volume"] = volume;
                valuesPEAPI["Quality"] = quality / 2;
                valuesPEAPI["NoSettings"] = false;
                valuesPEAPI["Text"] = text;
                // Engine1 is the part of the plugin name after "/" and Engine2 the part before it.
                valuesPEAPI["Engine1"] = engineAndLibrary[1];
                valuesPEAPI["Engine2"] = engineAndLibrary[0];

                YukarinetteLogger.Instance.Debug("[INFO] Style=" + style);
                Dictionary<string, object> voiceParam = new Dictionary<string, object>();
                // The foreach casts each element to JObject, so a non-object element, or a preset
                // without a Name, throws and the phrase is not played.
                foreach (JObject preset in ParamDataList)
                {
                    YukarinetteLogger.Instance.Debug("[INFO] check Style=" + ((string)preset["Name"]).Replace(" ", "").Trim() + " <> " + style);
                    // When no style is configured or matched, style is null here and no preset
                    // matches.
                    if (((string)preset["Name"]).Replace(" ", "").Trim() == style?.Trim())
                    {
                        foreach (KeyValuePair<string, JToken> entry in preset)
                        {
                            YukarinetteLogger.Instance.Debug("[INFO] Style OK.,");
                            uint value = 0;
                            // Every value other than Name is parsed as an unsigned integer, and
                            // anything negative, fractional or non-numeric becomes 0; for example,
                            // 50 stays 50 and 12.5 becomes 0.
                            uint.TryParse(entry.Value.ToString(), out value);
                            if (entry.Key != "Name")
                            {
                                voiceParam[entry.Key] = value;
                            }
                        }
                        // Only the first preset whose name matches is used.
                        break;
                    }
                }
                // VoiceParam is serialized on its own, so the request carries it as a JSON string
                // nested inside the outer JSON rather than as an object.
                valuesPEAPI["VoiceParam"] = JsonConvert.SerializeObject(voiceParam);

                using (var stream = new StreamWriter(filePath, false, Encoding.UTF8))
                {
                    stream.Write(JsonConvert.SerializeObject(valuesPEAPI));
                    stream.Close();
                }

                string platform = "PE";
                string executable = "PlayEngine.exe";
                var Library64bit = from item in LibraryNames
                                  where item.EngineName == (string)valuesPEAPI["Engine2"] && item.LibraryName == (string)valuesPEAPI["Engine1"]
                                  select item.Is64BitProcess;

                // The 64-bit engine is used when the host process is 64-bit or when the first
                // engine entry with matching names is 64-bit; only a 32-bit host with no 64-bit
                // match uses the 32-bit engine.
                if ((Library64bit.Count() > 0 && Library64bit.First()) || Environment.Is64BitProcess)
                {
                    platform = "PE64";
                    executable = "PlayEngine64.exe";
                }

                // The running-process check and the port follow the executable chosen above.
                if (Process.GetProcessesByName(platform == "PE64" ? "PlayEngine64" : "PlayEngine").Length != 0)
                {
                    using (var httpRequest = new HttpRequestMessage())
                    {
                        // 35741 serves the 64-bit engine and 35740 the 32-bit one, matching the
                        // process name checked above.
                        int port = platform == "PE64" ? 35741 : 35740;
                        // The temp file path goes into the query string encoded; the file is
                        // never deleted here.
                        string apiURL = string.Format("http://127.0.0.1:{0}/api/play?file={1}", port, Uri.EscapeDataString(filePath));
                        httpRequest.Method = HttpMethod.Get;
                        httpRequest.RequestUri = new Uri(apiURL);
                        // The call blocks the speech thread until headers arrive or the 10-second
                        // client timeout passes; the body is read and discarded, and the status
                        // code is not checked.
                        var response = this.netclient.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false).GetAwaiter().GetResult();
                        response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                    }
                }
                else
                {
                    // When no engine is running, one is started from the PE or PE64 folder beside
                    // this assembly, with the quoted temp file path as its only argument.
                    System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo()
                    {
                        FileName = Path.Combine(Path.GetDirectoryName(
                                System.Reflection.Assembly.GetExecutingAssembly().Location), platform,
                                executable),
                        Arguments = "\"" + filePath + "\"",
                        CreateNoWindow = true,
                        UseShellExecute = true,
                        WorkingDirectory = Path.GetDirectoryName(
                                Assembly.GetExecutingAssembly().Location),
                        WindowStyle = Data.DebugMode ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden //デバッグ時以外はウィンドウを表示しない
                    };
                    System.Diagnostics.Process.Start(psi);
                }
            }catch(Exception ex)
            {
                // Any failure from temp file creation through playback is logged here, and the
                // phrase is dropped.
                YukarinetteLogger.Instance.Debug("[ERROR] 実行失敗2：" + ex.Message);
            }

            YukarinetteLogger.Instance.Debug("end.");
        }
    }
}
