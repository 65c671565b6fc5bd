/*
 * Carries a sprite's group, index, image path and axis point.
 */
namespace CharsToGifs
{
    public class Def
    {
        public string group;
        public string index;
        public string name;
        public int x;
        public int y;
    }
}
