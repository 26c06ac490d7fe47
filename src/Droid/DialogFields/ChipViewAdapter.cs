using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Views;
using Android.Widget;

namespace Mobile4.Droid.DialogFields
{
    /// <summary>
    /// The chips of a ChipView and their views. The last chip is the editor entry, shown as a
    /// text box whose text is the chip's text; every other chip shows its text and, unless read
    /// only, a delete button.
    /// </summary>
    public class ChipViewAdapter
    {
        private const int WrapContent = -2;

        private readonly Context context;
        private List<Chip> chipList = new List<Chip>();

        public ChipViewAdapter(Context context)
        {
            this.context = context;
        }

        public void SetChipList(List<Chip> chipList)
        {
            this.chipList = chipList;
        }

        public List<Chip> GetChipList()
        {
            return chipList;
        }

        public Chip GetLastChip()
        {
            return chipList.Last();
        }

        public void Add(Chip chip)
        {
            chipList.Add(chip);
        }

        public void Remove(Chip chip)
        {
            chipList.Remove(chip);
        }

        public bool Exists(string text)
        {
            return chipList.Any(c => c.Text == text);
        }

        public int Count()
        {
            return chipList.Count;
        }

        public global::Android.Views.View GetView(ViewGroup parent, int position, bool readOnly)
        {
            Chip chip = chipList[position];
            var layout = new LinearLayout(context)
            {
                Orientation = Orientation.Horizontal,
                LayoutParameters = new ViewGroup.MarginLayoutParams(WrapContent, WrapContent)
            };

            if (position == chipList.Count - 1)
            {
                var edit = new EditText(context) { Id = Resource.Id.Edit, Text = chip.Text ?? string.Empty };
                edit.TextChanged += (sender, e) => chip.Text = edit.Text;
                layout.AddView(edit);
                // A read-only field has no editor; it stays in the list, hidden.
                if (readOnly)
                {
                    layout.Visibility = ViewStates.Gone;
                }
                return layout;
            }

            layout.AddView(new TextView(context) { Id = Resource.Id.name, Text = chip.Text });
            var delete = new ImageButton(context) { Id = Resource.Id.deleteChip };
            delete.SetImageResource(Resource.Drawable.baseline_close_black_24);
            if (readOnly)
            {
                delete.Visibility = ViewStates.Gone;
            }
            layout.AddView(delete);
            return layout;
        }
    }
}
