// Stand-in for the host program's logger: each line goes to standard error.
using System;
using System.Runtime.CompilerServices;

namespace Yukarinette
{
    public class YukarinetteLogger
    {
        public static YukarinetteLogger Instance { get; } = new YukarinetteLogger();

        public void Debug(string message, [CallerMemberName] string member = "")
        {
            Console.Error.WriteLine("[DEBUG] " + member + " " + message);
        }

        public void Info(string message, [CallerMemberName] string member = "")
        {
            Console.Error.WriteLine("[INFO] " + member + " " + message);
        }
    }
}
