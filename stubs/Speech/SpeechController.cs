// Stand-in for the text-to-speech control library, which can't be had here. Its engines are
// Windows programs, so none is installed on this machine and the list is empty (never null).
namespace Speech
{
    public class SpeechEngineInfo
    {
        public string EngineName { get; set; }

        public string LibraryName { get; set; }

        public bool Is64BitProcess { get; set; }
    }

    public static class SpeechController
    {
        public static SpeechEngineInfo[] GetAllSpeechEngine(bool option)
        {
            return new SpeechEngineInfo[0];
        }
    }
}
