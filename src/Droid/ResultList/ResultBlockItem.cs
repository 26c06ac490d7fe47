using System.Linq;

namespace Mobile4.Droid.ResultList
{
    /// <summary>
    /// item to display a "block" or "section" of data to be downloaded
    /// </summary>
    public class ResultBlockItem
    {
        /// <summary>
        /// Both bounds are stored as given, with no ordering check. They cannot change after
        /// construction.
        /// </summary>
        public ResultBlockItem(int from, int to)
        {
            this.From = from;
            this.To = to;
        }
        /// <summary>
        /// first item in this block.
        /// </summary>
		public int From { get; private set; }
        /// <summary>
        /// last item in this block.
        /// </summary>
		public int To { get; private set; }
    }
}
