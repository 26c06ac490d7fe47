// Stand-in for Android.Views menus of the Android platform (Mono.Android): IMenu, IMenuItem, ISubMenu, MenuInflater
// (reading the app's embedded Resources/menu/<name>.xml) and Xamarin's IMenuItemExtensions.SetTitle(string).
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Graphics.Drawables;
using Android.Runtime;

namespace Android.Views
{
    [Flags]
    public enum ShowAsAction
    {
        Never = 0,
        IfRoom = 1,
        Always = 2,
        WithText = 4,
        CollapseActionView = 8,
    }

    public interface IMenu : IJavaObject
    {
        IMenuItem Add(int groupId, int itemId, int order, string title);
        IMenuItem Add(string title);
        void Clear();
        IMenuItem FindItem(int id);
        IMenuItem GetItem(int index);
        bool HasVisibleItems { get; }
        void RemoveItem(int id);
        int Size();
    }

    public interface ISubMenu : IMenu
    {
        IMenuItem Item { get; }
    }

    public interface IMenuItem : IJavaObject
    {
        int ItemId { get; }
        int GroupId { get; }
        int Order { get; }
        Java.Lang.ICharSequence TitleFormatted { get; }
        IMenuItem SetTitle(Java.Lang.ICharSequence title);
        IMenuItem SetTitle(int title);
        Drawable Icon { get; }
        IMenuItem SetIcon(int iconRes);
        IMenuItem SetIcon(Drawable icon);
        bool IsEnabled { get; }
        IMenuItem SetEnabled(bool enabled);
        bool IsVisible { get; }
        IMenuItem SetVisible(bool visible);
        bool IsCheckable { get; }
        IMenuItem SetCheckable(bool checkable);
        bool IsChecked { get; }
        IMenuItem SetChecked(bool isChecked);
        void SetShowAsAction(ShowAsAction actionEnum);
        View ActionView { get; }
        IMenuItem SetActionView(View view);
        bool HasSubMenu { get; }
        ISubMenu SubMenu { get; }
    }

    public static class IMenuItemExtensions
    {
        public static IMenuItem SetTitle(this IMenuItem item, string title)
        {
            return item.SetTitle(title == null ? null : new Java.Lang.String(title));
        }

        public static IMenuItem SetTitleCondensed(this IMenuItem item, string title)
        {
            // Does nothing and returns the item, while on Android this sets the item's condensed
            // title.
            return item;
        }
    }

    /// <summary>The stand-in's menu: an ordered list of items (also what the host reads and selects from).</summary>
    public class Menu : Java.Lang.Object, IMenu
    {
        private readonly List<MenuItem> items = new List<MenuItem>();

        public IReadOnlyList<MenuItem> Items => items;

        public IMenuItem Add(int groupId, int itemId, int order, string title)
        {
            var item = new MenuItem(itemId, groupId, order, title);
            int index = items.FindLastIndex(i => i.Order <= order);
            items.Insert(index + 1, item);
            return item;
        }

        public IMenuItem Add(string title)
        {
            return Add(0, 0, 0, title);
        }

        public void Clear()
        {
            items.Clear();
        }

        public IMenuItem FindItem(int id)
        {
            foreach (var item in items)
            {
                if (item.ItemId == id)
                {
                    return item;
                }
                if (item.SubMenu?.FindItem(id) is IMenuItem sub)
                {
                    return sub;
                }
            }
            return null;
        }

        public IMenuItem GetItem(int index)
        {
            if (index < 0 || index >= items.Count)
            {
                throw new Java.Lang.IndexOutOfBoundsException("Index: " + index + ", Size: " + items.Count);
            }
            return items[index];
        }

        public bool HasVisibleItems => items.Exists(i => i.IsVisible);

        public void RemoveItem(int id)
        {
            // Removes every item with this id, while Android removes only the first one it finds.
            items.RemoveAll(i => i.ItemId == id);
        }

        public int Size() => items.Count;
    }

    public class MenuItem : Java.Lang.Object, IMenuItem
    {
        public MenuItem(int itemId, int groupId, int order, string title)
        {
            ItemId = itemId;
            GroupId = groupId;
            Order = order;
            Title = title;
        }

        public int ItemId { get; }

        public int GroupId { get; }

        public int Order { get; }

        /// <summary>The item's title as plain text (stand-in).</summary>
        public string Title { get; set; }

        /// <summary>Resource id of the icon last set, 0 if none.</summary>
        public int IconResourceId { get; private set; }

        public ShowAsAction ShowAsAction { get; private set; }

        public Java.Lang.ICharSequence TitleFormatted => Title == null ? null : new Java.Lang.String(Title);

        public IMenuItem SetTitle(Java.Lang.ICharSequence title)
        {
            Title = title?.ToString();
            return this;
        }

        public IMenuItem SetTitle(int title)
        {
            Title = Resources.Instance.GetString(title);
            return this;
        }

        public Drawable Icon { get; private set; }

        public IMenuItem SetIcon(int iconRes)
        {
            IconResourceId = iconRes;
            Icon = iconRes == 0 ? null : Resources.Instance.GetDrawable(iconRes);
            return this;
        }

        public IMenuItem SetIcon(Drawable icon)
        {
            Icon = icon;
            IconResourceId = icon?.ResourceId ?? 0;
            return this;
        }

        public bool IsEnabled { get; private set; } = true;

        public IMenuItem SetEnabled(bool enabled)
        {
            IsEnabled = enabled;
            return this;
        }

        public bool IsVisible { get; private set; } = true;

        public IMenuItem SetVisible(bool visible)
        {
            IsVisible = visible;
            return this;
        }

        public bool IsCheckable { get; private set; }

        public IMenuItem SetCheckable(bool checkable)
        {
            IsCheckable = checkable;
            return this;
        }

        public bool IsChecked { get; private set; }

        public IMenuItem SetChecked(bool isChecked)
        {
            IsChecked = isChecked;
            return this;
        }

        public void SetShowAsAction(ShowAsAction actionEnum)
        {
            ShowAsAction = actionEnum;
        }

        public View ActionView { get; private set; }

        public IMenuItem SetActionView(View view)
        {
            ActionView = view;
            return this;
        }

        public bool HasSubMenu => SubMenu != null;

        public ISubMenu SubMenu { get; internal set; }

        public override string ToString() => Title;
    }

    internal sealed class SubMenu : Menu, ISubMenu
    {
        public IMenuItem Item { get; internal set; }
    }

    public class MenuInflater : Java.Lang.Object
    {
        private static readonly XNamespace A = "http://schemas.android.com/apk/res/android";

        private readonly Context context;

        public MenuInflater(Context context)
        {
            this.context = context;
        }

        /// <summary>Adds the items of Resources/menu/&lt;name&gt;.xml to the menu, in file order.</summary>
        public void Inflate(int menuRes, IMenu menu)
        {
            var doc = AppResources.LoadXml("menu", menuRes);
            if (doc == null)
            {
                throw new InflateException("Menu resource ID #0x" + menuRes.ToString("x") + " not found");
            }
            AddItems(doc.Root, menu, 0);
        }

        private static void AddItems(XElement parent, IMenu menu, int groupId)
        {
            foreach (var e in parent.Elements())
            {
                switch (e.Name.LocalName)
                {
                    case "group":
                        // Only the group's id is taken, and attributes such as checkableBehavior,
                        // visible and enabled on a group are ignored here, though Android applies
                        // them to the group's items.
                        AddItems(e, menu, LayoutInflater.ResolveId((string)e.Attribute(A + "id")));
                        break;
                    case "item":
                        int id = e.Attribute(A + "id") != null ? LayoutInflater.ResolveId((string)e.Attribute(A + "id")) : 0;
                        int order = int.TryParse((string)e.Attribute(A + "orderInCategory"), out int o) ? o : 0;
                        var item = menu.Add(groupId, id, order, LayoutInflater.ResolveString((string)e.Attribute(A + "title")));
                        string icon = (string)e.Attribute(A + "icon");
                        if (icon != null)
                        {
                            item.SetIcon(LayoutInflater.ResolveResource(icon));
                        }
                        item.SetEnabled((string)e.Attribute(A + "enabled") != "false");
                        item.SetVisible((string)e.Attribute(A + "visible") != "false");
                        item.SetCheckable((string)e.Attribute(A + "checkable") == "true");
                        item.SetChecked((string)e.Attribute(A + "checked") == "true");
                        string show = null;
                        foreach (var a in e.Attributes())
                        {
                            if (a.Name.LocalName == "showAsAction")
                            {
                                show = a.Value;
                            }
                        }
                        if (show != null)
                        {
                            var flags = ShowAsAction.Never;
                            foreach (var part in show.Split('|'))
                            {
                                switch (part.Trim())
                                {
                                    case "ifRoom": flags |= ShowAsAction.IfRoom; break;
                                    case "always": flags |= ShowAsAction.Always; break;
                                    case "withText": flags |= ShowAsAction.WithText; break;
                                    case "collapseActionView": flags |= ShowAsAction.CollapseActionView; break;
                                }
                            }
                            item.SetShowAsAction(flags);
                        }
                        var sub = e.Element("menu");
                        if (sub != null && item is MenuItem mi)
                        {
                            var subMenu = new SubMenu { Item = item };
                            AddItems(sub, subMenu, 0);
                            mi.SubMenu = subMenu;
                        }
                        break;
                }
            }
        }
    }
}
