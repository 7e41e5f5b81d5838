/*
 * Keeps one JSON file beside the assembly that maps each plug-in name to its ConfigData, so
 * several plug-ins can share the file. Data holds defaults until Load swaps in the stored entry.
 * Save reads the whole file again, replaces only this name's entry and writes everything back.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace Yukarinette.Distribution.Plugin.Core
{
    /// <summary>
    /// 設定値管理。プラグインDLLと同じフォルダの設定ファイルに、プラグイン名ごとの設定値をJSONで保存する。
    /// </summary>
    public class ConfigManager
    {
        private string mFilePath;

        /// <summary>
        /// 設定値。
        /// </summary>
        public ConfigData Data { get; private set; }

        /// <summary>
        /// インスタンスを初期化する。
        /// </summary>
        /// <param name="fileName">設定ファイル名。</param>
        public ConfigManager(string fileName)
        {
            // GetExecutingAssembly is the assembly holding ConfigManager, so the file sits in that
            // DLL's folder.
            mFilePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), fileName);
            Data = new ConfigData();
        }

        /// <summary>
        /// 設定値を読み込む。ファイルか名前が無ければ初期値のまま。
        /// </summary>
        /// <param name="name">プラグイン名。</param>
        public void Load(string name)
        {
            ConfigData data;
            if (ReadAll().TryGetValue(name, out data))
            {
                Data = data;
            }
        }

        /// <summary>
        /// 設定値を保存する。
        /// </summary>
        /// <param name="name">プラグイン名。</param>
        public void Save(string name)
        {
            Dictionary<string, ConfigData> all = ReadAll();
            // Indexer assignment adds or replaces, so saving twice under one name keeps a single
            // entry.
            all[name] = Data;
            File.WriteAllText(mFilePath, JsonConvert.SerializeObject(all, Formatting.Indented), Encoding.UTF8);
        }

        private Dictionary<string, ConfigData> ReadAll()
        {
            // A missing file reads as no entries, which leaves Load on defaults and lets Save
            // create the file.
            if (!File.Exists(mFilePath))
            {
                return new Dictionary<string, ConfigData>();
            }
            return JsonConvert.DeserializeObject<Dictionary<string, ConfigData>>(File.ReadAllText(mFilePath, Encoding.UTF8));
        }
    }
}
