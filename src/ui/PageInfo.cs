/*
 * Holds a page number, a total and a search string; the constructor sets only page.
 */
namespace balls.ui
{
    public class PageInfo
    {
        public int page;
        public int total;
        public string search;

        public PageInfo(int page)
        {
            this.page = page;
        }
    }
}
