/*
 * Holds a comment, group and index as text plus an x, y offset; clear empties them.
 */
namespace CharsToGifs
{
    public class Air
    {
        public string comment;
        public string group;
        public string index;
        public int x;
        public int y;

        public void clear()
        {
            comment = "";
            group = "";
            index = "";
            x = 0;
            y = 0;
        }
    }
}
