// Stand-in for the player helper (PE/PlayEngine.exe, PE64/PlayEngine64.exe), a separate program
// that speaks a job file with a CeVIO voice and can't be had here. It reads the job file named by
// its argument, prints one line of what it would speak, deletes the file and exits.
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PlayEngine
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            JObject job = JObject.Parse(File.ReadAllText(args[0], Encoding.UTF8));
            File.Delete(args[0]);

            // engine/library「text」 then each parameter as the file carries it.
            var line = new StringBuilder(job["Engine2"] + "/" + job["Engine1"] + "「" + job["Text"] + "」");
            foreach (string name in new[] { "Speed", "Pitch", "Accent", "Volume", "Quality", "NoSettings", "VoiceParam" })
            {
                JToken value = job[name];
                line.Append(" " + name + "=" + (value == null || value.Type == JTokenType.String ? (string)value : value.ToString(Formatting.None)));
            }
            Console.WriteLine(line);
        }
    }
}
