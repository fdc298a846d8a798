namespace balls.world
{
    /// <summary>
    /// One entry of the start menu's world list: a local world folder, a server address, a LAN
    /// server or a shared (virtual) cloud world given by owner and slot.
    /// </summary>
    public class WorldInfo
    {
        public string worldname;
        public string slot;
        public string user;
        public string ipaddress;
        public bool islocal;
        public bool isvirtual;
        public bool islan;

        /// <summary>
        /// The key the menus hand around as a form value and give back to Worlds.find.
        /// </summary>
        public string uid()
        {
            string kind = islocal ? "local" : (isvirtual ? "shared" : (islan ? "lan" : "host"));
            return string.Format("{0}:{1}:{2}:{3}:{4}", kind, worldname, user, ipaddress, slot);
        }
    }
}
