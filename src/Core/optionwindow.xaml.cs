/*
 * Shows a modal settings dialog for one plugin and writes the edited values back into the
 * ConfigManager. Show builds the window, whose constructor copies manager.Data into the controls.
 * Show then fills the preset list from CeVIOPreset.json in the executable's folder and selects the
 * entry whose Name equals the saved VoiceStyle. Only when the dialog returns true does Show read
 * the controls and pass them to Save, which updates manager.Data and calls
 * manager.Save(pluginName). The debug flag exists only as VersionTag's yellow or transparent
 * background, which a double-click toggles.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Yukarinette.Distribution.Plugin.Core
{
    /// <summary>
    /// オプションウィンドウ。
    /// </summary>
    public partial class OptionWindow : Window
    {
        /// <summary>
        /// オプションウィンドウを表示する。
        /// </summary>
        /// <param name="manager">設定値管理。</param>
        /// <param name="pluginName">プラグイン名。</param>
        /// <param name="voiceroidName">VOICEROID名。</param>
        public static void Show(ConfigManager manager, string pluginName, string voiceroidName)
        {
            YukarinetteLogger.Instance.Debug($"start. pluginName={pluginName}, voiceroidName={voiceroidName}");
            var dialog = new OptionWindow(manager);

            dialog.Title = "設定 - " + pluginName;
            List<object> presetData = new List<object>();
            try
            {
                // The folder is taken from the first command-line argument, the running
                // executable; if the file is missing, the preset list stays empty.
                string preset_path = Path.Combine(Path.GetDirectoryName(Environment.GetCommandLineArgs()[0]), "CeVIOPreset.json");
                if (File.Exists(preset_path))
                {
                    using (var fileReader = new StreamReader(preset_path, Encoding.UTF8))
                    {
                        // A file containing just null deserializes to null, so it falls back to an
                        // empty list.
                        presetData = JsonConvert.DeserializeObject<List<object>>(fileReader.ReadToEnd()) ?? new List<object>();
                    }
                }
            }
            catch (Exception ex)
            {
                // A read or parse error is only written to the console, and the dialog still opens
                // with no presets.
                Console.WriteLine("-------------------------------------");
                Console.WriteLine("■エラー：" + ex.Message);
            }
            dialog.VoicePreset.Items.Clear();
            // Every array element is cast to JObject outside the try, so the file must be an array
            // of objects.
            foreach (JObject obj in presetData)
            {
                dialog.VoicePreset.Items.Add(obj["Name"]);
                // The comparison runs for every entry, so when several presets share the saved
                // name, the last of them ends up selected.
                if ((string)obj["Name"] == manager.Data.VoiceStyle && dialog.VoicePreset.Items.Count > 0)
                {
                    dialog.VoicePreset.SelectedIndex = dialog.VoicePreset.Items.Count - 1;
                }
            }

            YukarinetteLogger.Instance.Info("dialog open.");
            // Closing the window any way other than the OK button leaves DialogResult false, and
            // nothing is saved.
            if ((bool)dialog.ShowDialog())
            {
                YukarinetteLogger.Instance.Info("dialog ok.");
                // The debug flag is recovered by comparing VersionTag's background with
                // Brushes.Yellow, and each slider's double value is narrowed to float.
                dialog.Save(manager, pluginName, dialog.VoicePreset.Text, dialog.CSVFileName.Text, dialog.DicFileName.Text, dialog.KawaiiFixed.Text, dialog.EnglishFixed.IsChecked.Value, dialog.VersionTag.Background == Brushes.Yellow, (float)dialog.PitchSlider.Value, (float)dialog.AccentSlider.Value, (float)dialog.PlaySpeedSlider.Value, (float)dialog.PlayVolumeSlider.Value, (float)dialog.PlayQualitySlider.Value);
            }

            YukarinetteLogger.Instance.Debug("end.");
        }

        /// <summary>
        /// インスタンスを初期化する。
        /// </summary>
        /// <param name="manager">設定値管理。</param>
        private OptionWindow(ConfigManager manager)
        {
            YukarinetteLogger.Instance.Debug("start.");
            InitializeComponent();
            // Parents the dialog to the host's main window so it opens as that window's child.
            this.Owner = Application.Current.MainWindow;

            this.CSVFileName.Text = manager.Data.CSVFile;
            this.DicFileName.Text = manager.Data.DicFile;
            this.EnglishFixed.IsChecked = manager.Data.FixEnglish;
            this.KawaiiFixed.Text = manager.Data.FixLastword;
            // Show clears and refills the preset items afterwards and reselects the entry matching
            // this name.
            this.VoicePreset.Text = manager.Data.VoiceStyle;
            this.PitchSlider.Value = manager.Data.Pitch;
            this.AccentSlider.Value = manager.Data.Accent;
            this.PlaySpeedSlider.Value = manager.Data.Speed;
            this.PlayVolumeSlider.Value = manager.Data.Volume;
            this.PlayQualitySlider.Value = manager.Data.Quality;
            // The labels are filled here with two decimals so they show the loaded values at once.
            this.PitchSliderText.Content = manager.Data.Pitch.ToString("F2");
            this.AccentSliderText.Content = manager.Data.Accent.ToString("F2");
            this.PlaySpeedSliderText.Content = manager.Data.Speed.ToString("F2");
            this.PlayVolumeSliderText.Content = manager.Data.Volume.ToString("F2");
            this.PlayQualitySliderText.Content = manager.Data.Quality.ToString("F2");
            // Brushes.Yellow here is the same shared brush Show compares against when it saves.
            this.VersionTag.Background = manager.Data.DebugMode ? Brushes.Yellow : Brushes.Transparent;

            YukarinetteLogger.Instance.Debug("end.");
        }

        /// <summary>
        /// 設定値を保存する。
        /// </summary>
        /// <param name="manager">設定値管理。</param>
        /// <param name="pluginName">プラグイン名。</param>
        /// <param name="VoiceStyle">ボイスプリセット名。</param>
        private void Save(ConfigManager manager, string pluginName, string VoiceStyle, string CSVfile, string DicFileName, string FixLastword, bool FixEnglish, bool DebugMode, float Pitch, float Accent, float Speed, float Volume, float Quality)
        {
            YukarinetteLogger.Instance.Debug($"start. pluginName={pluginName}");
                // Copies every field into manager.Data first; manager.Save then persists them
                // under the plugin name.
                manager.Data.CSVFile = CSVfile;
            manager.Data.DicFile = DicFileName;
            manager.Data.FixLastword = FixLastword;
            manager.Data.FixEnglish = FixEnglish;
            manager.Data.VoiceStyle = VoiceStyle;
            manager.Data.Pitch = Pitch;
            manager.Data.Speed = Speed;
            manager.Data.Accent = Accent;
            manager.Data.Volume = Volume;
            manager.Data.Quality = Quality;
            manager.Data.DebugMode = DebugMode;
            manager.Save(pluginName);
            YukarinetteLogger.Instance.Debug("end.");
        }

        /// <summary>
        /// ファイル選択ボタンイベントハンドラ。
        /// </summary>
        /// <param name="sender">イベントの発火元。</param>
        /// <param name="e">イベントハンドラのパラメータ。</param>
        private void SelectFile_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog();
            // Only .csv files are offered; cancelling leaves the current path as it is.
            dialog.Filter = "CSVファイル[Shift-JIS] (*.csv)|*.csv";
            if (dialog.ShowDialog() == true)
            {
                this.CSVFileName.Text = dialog.FileName;
            }
        }

        /// <summary>
        /// ファイル選択ボタンイベントハンドラ。
        /// </summary>
        /// <param name="sender">イベントの発火元。</param>
        /// <param name="e">イベントハンドラのパラメータ。</param>
        private void SelectDicFile_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog();
            dialog.Filter = "CSVファイル[Shift-JIS] (*.csv)|*.csv";
            if (dialog.ShowDialog() == true)
            {
                this.DicFileName.Text = dialog.FileName;
            }
        }

        /// <summary>
        /// エディタ実行ボタンイベントハンドラ。
        /// </summary>
        /// <param name="sender">イベントの発火元。</param>
        /// <param name="e">イベントハンドラのパラメータ。</param>
        private void RunEditor_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Starts csveditor.exe from the executable's folder, passing -cevio and the CSV
                // path in quotes, with any quote marks removed from the path so it stays one
                // argument; a launch failure is ignored.
                Process.Start(new ProcessStartInfo() { FileName = Path.GetDirectoryName(Environment.GetCommandLineArgs()[0]) + "\\csveditor.exe", WorkingDirectory = Path.GetDirectoryName(Environment.GetCommandLineArgs()[0]), Arguments = "-cevio \"" + (this.CSVFileName.Text ?? string.Empty).Replace("\"", "") + "\"" });
            }
            catch
            {
            }
        }

        /// <summary>
        /// OKボタンイベントハンドラ。
        /// </summary>
        /// <param name="sender">イベントの発火元。</param>
        /// <param name="e">イベントハンドラのパラメータ。</param>
        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the window and makes ShowDialog return true in Show.
            this.DialogResult = true;
        }

        /// <summary>
        /// スライダー操作イベントハンドラ。
        /// </summary>
        /// <param name="sender">イベントの発火元。</param>
        /// <param name="e">イベントハンドラのパラメータ。</param>
        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            try
            {
                // Every label is refreshed whichever slider moved, and any exception is ignored.
                this.PitchSliderText.Content = this.PitchSlider.Value.ToString("F2");
                this.AccentSliderText.Content = this.AccentSlider.Value.ToString("F2");
                this.PlaySpeedSliderText.Content = this.PlaySpeedSlider.Value.ToString("F2");
                this.PlayVolumeSliderText.Content = this.PlayVolumeSlider.Value.ToString("F2");
                this.PlayQualitySliderText.Content = this.PlayQualitySlider.Value.ToString("F2");
            }
            catch
            {
            }
        }

        /// <summary>
        /// メモ帳実行ボタンイベントハンドラ。
        /// </summary>
        /// <param name="sender">イベントの発火元。</param>
        /// <param name="e">イベントハンドラのパラメータ。</param>
        private void RunNotepad_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo() { FileName = "notepad.exe", WorkingDirectory = Path.GetDirectoryName(Environment.GetCommandLineArgs()[0]) };
                // Opens the same preset file that Show reads, so edits show up the next time the
                // dialog opens.
                psi.Arguments = Path.Combine(psi.WorkingDirectory, "CeVIOPreset.json");
                Process.Start(psi);
            }
            catch
            {
            }
        }

        /// <summary>
        /// バージョンラベルダブルクリックイベントハンドラ。
        /// </summary>
        /// <param name="sender">イベントの発火元。</param>
        /// <param name="e">イベントハンドラのパラメータ。</param>
        private void VersionTag_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Switches between yellow and transparent; this is the only control in the dialog that
            // changes the debug flag.
            this.VersionTag.Background = this.VersionTag.Background == Brushes.Transparent ? Brushes.Yellow : Brushes.Transparent;
        }
    }
}
