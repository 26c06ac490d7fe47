/*
 * Wraps one dialog as a row in the accounts list. Visibility is read from the dialog once, at
 * construction, and each later change through the setter is written back to the dialog inside a
 * Realm write transaction. The icon is picked from the dialog type and from a color taken from the
 * dialog, else from its file cabinet, else black.
 */
using System;
using Android.Content;
using Android.Media;
using Android.OS;
using Android.Views;
using Android.Widget;
using Mobile4;
using Mobile4.PlatformWrappers;

namespace Mobile4.Droid.Accounts
{
    public class DialogListItem : AbsTargetItem
    {
        private DialogWrapper dialog;

        private bool isUserDefined;

        public DialogListItem(RealmAccount realmAccount, DialogWrapper dialog, bool isUserDefined = false) : base(realmAccount)
        {
            this.dialog = dialog ?? throw new ArgumentException();
            // Assigns the field, not the property, so building a row never opens a write
            // transaction.
            isVisible = dialog.IsVisible;
            this.isUserDefined = isUserDefined;
        }

        /// <summary>
        /// A row stays valid only while both the account and the dialog are valid.
        /// </summary>
        public override bool IsValid => base.IsValid && dialog.IsValid;

        public override string PrimaryText => dialog.DisplayName;

        /// <summary>
        /// Null when the dialog has no file cabinet.
        /// </summary>
        public override string SecondaryText => dialog.FileCabinet?.Name;

        public override bool IsVisible
        {
            get
            {
                return isVisible;
            }
            protected set
            {
                // Equal values skip the body, so setting the current state does no database write.
                if (isVisible != value)
                {
                    isVisible = value;
                    // The dialog is a Realm object, so its property may only change inside a write
                    // on its own Realm, and Commit persists the change.
                    using (var trans = dialog.Realm.BeginWrite())
                    {
                        dialog.IsVisible = isVisible;
                        trans.Commit();
                    }
                }
            }
        }

        public Colors Color
        {
            // The dialog's own color wins over the file cabinet's, and with neither set the row is
            // Black.
            get
            {
                if (!string.IsNullOrEmpty(dialog.Color))
                {
                    return ColorHelper.GetColor(dialog.Color);
                }
                else if (dialog.FileCabinet != null && !string.IsNullOrEmpty(dialog.FileCabinet.Color))
                {
                    return ColorHelper.GetColor(dialog.FileCabinet.Color);
                }
                return Colors.Black;
            }
        }

        public override int Icon
        {
            get
            {
                // Type 1 is treated as a history dialog and type 6 as a task dialog, and every
                // other type uses the generic icons.
                var isHistoryDialog = dialog.Type == 1;
                var isTaskDialog = !isHistoryDialog && dialog.Type == 6;

                // A plain dialog with no fields gets the gray mixed icon whatever its color, when
                // the connector is not logged in.
                if (!isHistoryDialog && !isTaskDialog && !Mobile4.Connect.Connector.Instance.IsLoggedIn && Dialog.Fields.Count == 0)
                {
                    return Resource.Drawable.ic_dialog_mixed_gray_emr_ring;
                }

                // Colors other than Red, Green, Blue and Yellow, including the Black fallback,
                // take the gray icons below. For example, a type 6 dialog with no color of its
                // own, in a cabinet whose color maps to Green, gets ic_green_task_dialog_emr_ring.
                var color = Color;

                if (color == Colors.Red)
                {
                    if (isHistoryDialog)
                    {
                        return Resource.Drawable.ic_history_red_emr_ring;
                    }
                    else if (isTaskDialog)
                    {
                        return Resource.Drawable.ic_red_task_dialog_emr_ring;
                    }
                    else
                    {
                        return Resource.Drawable.generic_dialog_red_emr_ring;
                    }
                }
                else if (color == Colors.Green)
                {
                    if (isHistoryDialog)
                    {
                        return Resource.Drawable.ic_history_green_emr_ring;
                    }
                    else if (isTaskDialog)
                    {
                        return Resource.Drawable.ic_green_task_dialog_emr_ring;
                    }
                    else
                    {
                        return Resource.Drawable.generic_dialog_green_emr_ring;
                    }
                }
                else if (color == Colors.Blue)
                {
                    if (isHistoryDialog)
                    {
                        return Resource.Drawable.ic_history_blue_emr_ring;
                    }
                    else if (isTaskDialog)
                    {
                        return Resource.Drawable.ic_blue_task_dialog_emr_ring;
                    }
                    else
                    {
                        return Resource.Drawable.generic_dialog_blue_emr_ring;
                    }
                }
                else if (color == Colors.Yellow)
                {
                    if (isHistoryDialog)
                    {
                        return Resource.Drawable.ic_history_yellow_ring_emr;
                    }
                    else if (isTaskDialog)
                    {
                        return Resource.Drawable.ic_yellow_task_dialog_emr_ring;
                    }
                    else
                    {
                        return Resource.Drawable.generic_dialog_yellow_emr_ring;
                    }
                }
                else
                {
                    if (isHistoryDialog)
                    {
                        return Resource.Drawable.ic_history_gray_emr_ring;
                    }
                    else if (isTaskDialog)
                    {
                        return Resource.Drawable.ic_gray_task_dialog_emr_ring;
                    }
                    else
                    {
                        return Resource.Drawable.generic_dialog_gray_emr_ring;
                    }
                }
            }
        }

        public DialogWrapper Dialog => dialog;

        /// <summary>
        /// Set by the creator, and false unless given.
        /// </summary>
        public bool IsUserDefined => isUserDefined;
    }
}
