// Stand-in for the host program's start; the host itself can't be had here. It loads the plug-in
// DLLs from its own folder and drives the plug-in whose Name is its argument as the host does:
// Loaded, SpeechRecognitionStart, Speech for each line of standard input as a recognised phrase,
// SpeechRecognitionStop and Closed. Setting opens a WPF window and is never called here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace Yukarinette
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Console.InputEncoding = new UTF8Encoding(false);
            Console.OutputEncoding = new UTF8Encoding(false);

            var plugins = new List<IYukarinetteInterface>();
            foreach (string dll in Directory.GetFiles(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "*.dll"))
            {
                Type[] types;
                try
                {
                    types = Assembly.LoadFrom(dll).GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    // The settings window's type can't load where WPF is absent; the plug-ins still can.
                    types = ex.Types;
                }
                foreach (Type type in types)
                {
                    if (type != null && !type.IsAbstract && typeof(IYukarinetteInterface).IsAssignableFrom(type))
                    {
                        plugins.Add((IYukarinetteInterface)Activator.CreateInstance(type));
                    }
                }
            }

            IYukarinetteInterface plugin = plugins.Find(p => args.Length > 0 && p.Name == args[0]);
            if (plugin == null)
            {
                Console.WriteLine("usage: Yukarinette.exe <plug-in name>, one of:");
                plugins.ForEach(p => Console.WriteLine(p.Name));
                return 1;
            }

            plugin.Loaded();
            plugin.SpeechRecognitionStart();
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                plugin.Speech(line);
            }
            plugin.SpeechRecognitionStop();
            plugin.Closed();
            return 0;
        }
    }
}
