// Stand-in for the engine (UnityEngine.Networking): audio downloads; the clip is named after the URI and holds
// no samples (no audio is decoded).
namespace UnityEngine.Networking
{
    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => UnityWebRequest.Get(uri);
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www)
        {
            if (www == null || www.result != UnityWebRequest.Result.Success) return null;
            return AudioClip.Create(www.Url, 0, 1, 44100, false);
        }
    }
}
