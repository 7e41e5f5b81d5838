// Stand-in for the speech-recognition host program's plug-in interface; the host can't be had here.
// Called members only: Program.cs drives a plug-in through them as the host does.
namespace Yukarinette
{
    public abstract class IYukarinetteInterface
    {
        public abstract string Name { get; }

        public abstract string GUID { get; }

        public abstract void Loaded();

        public abstract void Closed();

        public abstract void Setting();

        public abstract void SpeechRecognitionStart();

        public abstract void SpeechRecognitionStop();

        public abstract void Speech(string text);
    }
}
