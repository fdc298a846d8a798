namespace Shared
{
    /// <summary>
    /// One saved cuboid in a search result: who made it, its name and its description.
    /// </summary>
    public class CubeEntry
    {
        public string owner;
        public string name;
        public string desc;
    }
}
