/*
 * Carries a box selection, two Vector3i corners and a block id, and turns it into JSON text with
 * Json.NET and back through createfrom.
 */
using OpenTK;
using JalranoLib;
using OpenTK.Input;
using Newtonsoft.Json;

namespace balls
{
    public class Select
    {
        public Vector3i start, end;
        public Blockid blockid;

        public Select(Vector3i a, Vector3i b, Blockid bid)
        {
            blockid = bid;
            start = a;
            end = b;
        }
        public string sendstring()
        {
            string json = JsonConvert.SerializeObject(this);
            return json;
        }
        public static Select createfrom(string s)
        {
            Select a = JsonConvert.DeserializeObject<Select>(s);
            return a;
        }
    }
}
