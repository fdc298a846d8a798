/*
 * Describes game listings. Each Winfo gives a game name, its server list, current and maximum
 * users, an info text and an eta. Gresponse wraps a result flag and a list of these, and converts
 * to and from JSON with Json.NET.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace balls.server
{
    public class Winfo
    {
        public string game;
        public List<string> servers;
        public int nusers;
        public int maxusers;
        public string info;
        public int eta;

        public Winfo(string game, List<string> servers, int nusers, int maxusers, string info, int eta)
        {
            this.game = game;
            this.servers = servers;
            this.nusers = nusers;
            this.maxusers = maxusers;
            this.info = info;
            this.eta = eta;
        }

    }
    public class Gresponse
    {
        public bool result = true;
        public List<Winfo> list = new List<Winfo>();

        public override string ToString()
        {
            // Serializes the public fields, and FromString reverses this.
            return JsonConvert.SerializeObject(this);
        }
        public static Gresponse FromString(string s)
        {
            return JsonConvert.DeserializeObject<Gresponse>(s);
        }

    }
}
