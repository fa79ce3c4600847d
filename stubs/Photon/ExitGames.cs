// Stand-in for the networking client's base layer (ExitGames.Client.Photon): event data, send options, hashtables.
namespace ExitGames.Client.Photon
{
    public class EventData
    {
        internal EventData(byte code, object customData, int sender)
        {
            Code = code;
            CustomData = customData;
            Sender = sender;
        }

        public byte Code { get; }
        public object CustomData { get; }
        public int Sender { get; }
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
        public static readonly SendOptions SendUnreliable = new SendOptions { Reliability = false };

        internal bool Reliability;
    }

    /// <summary>
    /// This stub's Hashtable derives from System.Collections.Hashtable, whereas Photon's derives
    /// from Dictionary&lt;object, object&gt;.
    /// </summary>
    public class Hashtable : System.Collections.Hashtable { }
}
