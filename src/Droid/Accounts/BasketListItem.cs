/*
 * A child list item for one basket file cabinet, wrapping its FileCabinetWrapper. The item is
 * valid only when both the base item and the cabinet are valid. Visibility is cached at
 * construction and written back to the cabinet through a Realm write transaction when it changes.
 * Icon picks a drawable from visibility, color and the cabinet's default flag.
 */
using System;
using Mobile4.PlatformWrappers;

namespace Mobile4.Droid.Accounts
{
    public class BasketListItem : AbsTargetItem
    {
        private FileCabinetWrapper fileCabinet;

        public BasketListItem(RealmAccount realmAccount, FileCabinetWrapper fileCabinet) : base(realmAccount)
        {
            // A null cabinet throws ArgumentException.
            this.fileCabinet = fileCabinet ?? throw new ArgumentException();
            // Later reads of IsVisible return this cached copy, not the cabinet's current value.
            this.isVisible = fileCabinet.IsVisible;
        }

        public override bool IsValid
        {
            get
            {
                return base.IsValid && fileCabinet.IsValid;
            }
        }

        public override string PrimaryText
        {
            get
            {
                return fileCabinet.Name;
            }
        }

        public override string SecondaryText
        {
            get
            {
                return null;
            }
        }

        public override bool IsVisible
        {
            get
            {
                return isVisible;
            }
            protected set
            {
                // An unchanged value opens no write transaction.
                if (isVisible != value)
                {
                    isVisible = value;

                    using (var trans = fileCabinet.Realm.BeginWrite())
                    {
                        fileCabinet.IsVisible = isVisible;
                        trans.Commit();
                    }
                }               
            }
        }

        public Colors Color
        {
            get
            {
                // An empty or null color string gives Black; any other string is mapped by
                // ColorHelper.
                if (!string.IsNullOrEmpty(fileCabinet.Color))
                    return ColorHelper.GetColor(fileCabinet.Color);
                else
                    return Colors.Black;
            }
        }

        public override int Icon
        {
            get
            {
                // A hidden basket uses the inactive icon whatever its color.
                if (!IsVisible)
                {
                    if (!fileCabinet.Default)
                        return Resource.Drawable.ic_basket_inactive;
                    else
                        return Resource.Drawable.ic_basket_default_inactive;
                }
                else
                {
                    switch (Color)
                    {
                        case Colors.Red:
                            if (!fileCabinet.Default)
                                return Resource.Drawable.ic_basket_red;
                            else
                                return Resource.Drawable.ic_basket_default_red;
                        case Colors.Green:
                            if (!fileCabinet.Default)
                                return Resource.Drawable.ic_basket_green;
                            else
                                return Resource.Drawable.ic_basket_default_green;
                        case Colors.Blue:
                            if (!fileCabinet.Default)
                                return Resource.Drawable.ic_basket_blue;
                            else
                                return Resource.Drawable.ic_basket_default_blue;
                        case Colors.Yellow:
                            if (!fileCabinet.Default)
                                return Resource.Drawable.ic_basket_yellow;
                            else
                                return Resource.Drawable.ic_basket_default_yellow;
                    }
                }

                // Colors outside the four cases, including the Black fallback, get the plain
                // basket icon.
                if (!fileCabinet.Default)
                    return Resource.Drawable.ic_basket;
                else
                    return Resource.Drawable.ic_basket_default;
            }
        }

        public FileCabinetWrapper FileCabinet
        {
            get
            {
                return fileCabinet;
            }
        }
    }
}
