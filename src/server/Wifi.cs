/*
 * Plain data holder for an on flag and a reset time.
 */
using Newtonsoft.Json;

namespace balls.server
{
    public class Wifi
    {
        public bool ison;
        public float reset_time;

        public Wifi(){}
        
    }
}
