/*
 * Callback types for result clicks, upload cancels and card expansion, each given a list position.
 */
namespace Mobile4.Droid.ResultList
{
    public delegate void ResultClickListener(int position);
    public delegate void CancelUploadClickListener(int position);
    public delegate void ExpandListener(ResultCardViewHolder viewHolder, int position);

}
