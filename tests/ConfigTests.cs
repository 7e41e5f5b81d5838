/*
 * Checks, for each plug-in class, that settings changed while loaded are written on Closed and
 * come back unchanged when a fresh instance of the same class loads. Values are compared by their
 * JSON text.
 */
using System;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Xunit;
using Yukarinette.Distribution.Plugin.Core;

namespace Yukarinette.Distribution.Plugin.Tests
{
    public class ConfigTests
    {
        public static readonly TheoryData<Type> PluginClasses = new TheoryData<Type>
        {
            typeof(AI_FEE_Plugin), typeof(AI_IA_Plugin), typeof(AI_KARIN_Plugin), typeof(AI_KOHARU_Plugin), typeof(AI_MAKI_EN_Plugin),
            typeof(AI_MAKI_JP_Plugin), typeof(AI_ONE_Plugin), typeof(AI_ROSA_Plugin), typeof(AI_SARARA_Plugin), typeof(CS_ONE_Plugin),
            typeof(CS_SARARA_Plugin), typeof(CS_TAKAHASHI_Plugin), typeof(CS_TSUZUMI_Plugin), typeof(CS_IA_Plugin),
        };

        static ConfigData Loaded(IYukarinetteInterface plugin)
        {
            plugin.Loaded();
            // Reaches the manager through the private instance field mConfigManager, so each
            // plug-in class needs a field by that name.
            return ((ConfigManager)plugin.GetType().GetField("mConfigManager", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(plugin)).Data;
        }

        [Theory, MemberData(nameof(PluginClasses))]
        public void SettingsHeldAtCloseAreReadAtTheNextLoad(Type type)
        {
            // Deleting every plug-in settings file in the test assembly's folder makes the first
            // Load start from defaults.
            foreach (string file in Directory.GetFiles(Path.GetDirectoryName(type.Assembly.Location), "*_Plugin.dll.config")) File.Delete(file);

            var plugin = (IYukarinetteInterface)Activator.CreateInstance(type);
            ConfigData data = Loaded(plugin);
            Assert.Equal(JsonConvert.SerializeObject(new ConfigData()), JsonConvert.SerializeObject(data));

            foreach (PropertyInfo property in typeof(ConfigData).GetProperties())
            {
                // Strings get a value naming the property, bools get true and every other property
                // gets 0.25F, so each property must be a string, bool or float for SetValue to
                // accept it.
                property.SetValue(data, property.PropertyType == typeof(string) ? "値 " + property.Name : property.PropertyType == typeof(bool) ? (object)true : 0.25F);
            }
            plugin.Closed();

            Assert.Equal(JsonConvert.SerializeObject(data), JsonConvert.SerializeObject(Loaded((IYukarinetteInterface)Activator.CreateInstance(type))));
        }
    }
}
