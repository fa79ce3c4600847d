using UnityEngine;

namespace REPOCinema
{
    /// <summary>
    /// The live stream endpoint. This version plays direct video links only: it never hosts a
    /// stream, and when a host's state says a stream is live the TV shows a status line instead.
    /// </summary>
    public class CinemaStream : MonoBehaviour
    {
        public bool Hosting => false;
        public bool Viewing { get; private set; }
        public bool HasFrame => false;
        public Texture Texture => null;
        public string Status { get; private set; } = "";
        internal readonly CinemaAudioPlayer Audio = new CinemaAudioPlayer();

        public void StartViewer()
        {
            Viewing = false;
            Status = "This version cannot show live streams.";
        }

        public void StopAll()
        {
            Viewing = false;
            Status = "";
            Audio.Detach();
        }
    }
}
