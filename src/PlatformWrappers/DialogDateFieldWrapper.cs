/*
 * Holds the settings of a dialog date field as a Realm object: two nullable date pairs
 * (Date/PrefilledValue and Date2/PrefilledValue2), several flags and an integer list type. Every
 * property checks IsManaged. An unmanaged instance keeps its values in private fields and calls
 * RaisePropertyChanged. A managed instance reads and writes Realm storage under the property's own
 * name. The nested RealmHelper, which the Woven attribute names, creates new instances. Its
 * CopyToRealm moves the field values into storage by passing them back through the same setters.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Realms;
using Realms.Weaving;

namespace Mobile4.PlatformWrappers
{
    /// <summary>
    /// Preserve with AllMembers keeps every member from being stripped by the linker. The Woven
    /// attribute ties this class to the nested RealmHelper, which the Realm library uses to create
    /// and copy instances of it.
    /// </summary>
    [Preserve(AllMembers = true)]
    [Woven(typeof(RealmHelper))]
    public class DialogDateFieldWrapper : RealmObject
    {
        #region Instance Variables

        /// <summary>
        /// These fields hold the values only while the object is unmanaged. Once the object is
        /// managed, the getters ignore them. CopyToRealm reads them directly, so a field added here
        /// needs a matching property and a matching line in CopyToRealm.
        /// </summary>
        private DateTimeOffset? date;
        private DateTimeOffset? prefilledValue;
        private bool isCurrentDate;
        private bool allowFiltering;
        private bool usedAsDocumentName;
        private bool selectListOnly;
        private int selectListType;
        private bool assignedInternalSelectList;
        private DateTimeOffset? date2;
        private DateTimeOffset? prefilledValue2;

        #endregion

        /// <summary>
        /// Every property follows the same pattern. A managed object goes to storage, and
        /// nameof(Date) is the key passed there. Renaming the property therefore changes which
        /// stored value it reads and writes.
        /// </summary>
        [Preserve, WovenProperty]
        public DateTimeOffset? Date
        {
            get
            {
                if (IsManaged)
                {
                    return GetNullableDateTimeOffsetValue(nameof(Date));
                }

                return this.date;
            }

            set
            {
                // Only the unmanaged branch calls RaisePropertyChanged here. The managed branch
                // hands the value to SetNullableDateTimeOffsetValue and raises nothing itself.
                if (!IsManaged)
                {
                    this.date = value;
                    RaisePropertyChanged(nameof(Date));
                }
                else
                {
                    SetNullableDateTimeOffsetValue(nameof(Date), value);
                }
            }
        }

        [Preserve, WovenProperty]
        public DateTimeOffset? PrefilledValue
        {
            get
            {
                if (IsManaged)
                {
                    return GetNullableDateTimeOffsetValue(nameof(PrefilledValue));
                }

                return this.prefilledValue;
            }

            set
            {
                if (!IsManaged)
                {
                    this.prefilledValue = value;
                    RaisePropertyChanged(nameof(PrefilledValue));
                }
                else
                {
                    SetNullableDateTimeOffsetValue(nameof(PrefilledValue), value);
                }
            }
        }

        /// <summary>
        /// The false default of each boolean property matters in CopyToRealm: with skipDefaults
        /// set, a false value is not written.
        /// </summary>
        [Preserve, WovenProperty]
        public bool IsCurrentDate
        {
            get
            {
                if (IsManaged)
                {
                    return GetBooleanValue(nameof(IsCurrentDate));
                }

                return this.isCurrentDate;
            }
            set
            {
                if (!IsManaged)
                {
                    this.isCurrentDate = value;
                    RaisePropertyChanged(nameof(IsCurrentDate));
                }
                else
                {
                    SetBooleanValue(nameof(IsCurrentDate), value);
                }
            }
        }

        [Preserve, WovenProperty]
        public bool AllowFiltering
        {
            get
            {
                if (IsManaged)
                {
                    return GetBooleanValue(nameof(AllowFiltering));
                }

                return this.allowFiltering;
            }
            set
            {
                if (!IsManaged)
                {
                    this.allowFiltering = value;
                    RaisePropertyChanged(nameof(AllowFiltering));
                }
                else
                {
                    SetBooleanValue(nameof(AllowFiltering), value);
                }
            }
        }

        [Preserve, WovenProperty]
        public bool UsedAsDocumentName
        {
            get
            {
                if (IsManaged)
                {
                    return GetBooleanValue(nameof(UsedAsDocumentName));
                }

                return this.usedAsDocumentName;
            }
            set
            {
                if (!IsManaged)
                {
                    this.usedAsDocumentName = value;
                    RaisePropertyChanged(nameof(UsedAsDocumentName));
                }
                else
                {
                    SetBooleanValue(nameof(UsedAsDocumentName), value);
                }
            }
        }

        [Preserve, WovenProperty]
        public bool SelectListOnly
        {
            get
            {
                if (IsManaged)
                {
                    return GetBooleanValue(nameof(SelectListOnly));
                }

                return this.selectListOnly;
            }
            set
            {
                if (!IsManaged)
                {
                    this.selectListOnly = value;
                    RaisePropertyChanged(nameof(SelectListOnly));
                }
                else
                {
                    SetBooleanValue(nameof(SelectListOnly), value);
                }
            }
        }

        /// <summary>
        /// The integer is read and written through the generic RealmInteger accessors as int. A
        /// value of 0 counts as the default that CopyToRealm may skip.
        /// </summary>
        [Preserve, WovenProperty]
        public int SelectListType
        {
            get
            {
                if (IsManaged)
                {
                    return GetRealmIntegerValue<int>(nameof(SelectListType));
                }

                return this.selectListType;
            }
            set
            {
                if (!IsManaged)
                {
                    this.selectListType = value;
                    RaisePropertyChanged(nameof(SelectListType));
                }
                else
                {
                    SetRealmIntegerValue<int>(nameof(SelectListType), value);
                }
            }
        }

        [Preserve, WovenProperty]
        public bool AssignedInternalSelectList
        {
            get
            {
                if (IsManaged)
                {
                    return GetBooleanValue(nameof(AssignedInternalSelectList));
                }

                return this.assignedInternalSelectList;
            }
            set
            {
                if (!IsManaged)
                {
                    this.assignedInternalSelectList = value;
                    RaisePropertyChanged(nameof(AssignedInternalSelectList));
                }
                else
                {
                    SetBooleanValue(nameof(AssignedInternalSelectList), value);
                }
            }
        }

        /// <summary>
        /// The second date and its prefilled value mirror Date and PrefilledValue. Like them, they
        /// are copied in CopyToRealm without any skipDefaults check.
        /// </summary>
        [Preserve, WovenProperty]
        public DateTimeOffset? Date2
        {
            get
            {
                if (IsManaged)
                {
                    return GetNullableDateTimeOffsetValue(nameof(Date2));
                }

                return this.date2;
            }

            set
            {
                if (!IsManaged)
                {
                    this.date2 = value;
                    RaisePropertyChanged(nameof(Date2));
                }
                else
                {
                    SetNullableDateTimeOffsetValue(nameof(Date2), value);
                }
            }
        }

        [Preserve, WovenProperty]
        public DateTimeOffset? PrefilledValue2
        {
            get
            {
                if (IsManaged)
                {
                    return GetNullableDateTimeOffsetValue(nameof(PrefilledValue2));
                }

                return this.prefilledValue2;
            }

            set
            {
                if (!IsManaged)
                {
                    this.prefilledValue2 = value;
                    RaisePropertyChanged(nameof(PrefilledValue2));
                }
                else
                {
                    SetNullableDateTimeOffsetValue(nameof(PrefilledValue2), value);
                }
            }
        }

        /// <summary>
        /// The parameterless constructor leaves every field at its default: null dates, false flags
        /// and 0 for SelectListType. CreateInstance relies on it.
        /// </summary>
        [Preserve]
        public DialogDateFieldWrapper()
        {
        }

        /// <summary>
        /// The library uses this helper to make instances and to copy unmanaged field values into
        /// storage. It has no state of its own.
        /// </summary>
        private class RealmHelper : IRealmObjectHelper
        {
            [Preserve]
            public RealmHelper()
            {
            }

            public RealmObject CreateInstance()
            {
                return new DialogDateFieldWrapper();
            }

            /// <summary>
            /// It reads the private fields directly rather than the getters, because a managed
            /// getter would read storage instead of the values being copied. Each assignment goes
            /// through a public setter. That setter writes to storage when the instance is managed,
            /// and only reassigns the field and raises a change when it is not.
            /// </summary>
            [Preserve]
            public void CopyToRealm(RealmObject instance, bool update, bool skipDefaults)
            {
                var wrapper = (DialogDateFieldWrapper)instance;

                // Nullable dates are written whatever skipDefaults is, so a null Date or
                // PrefilledValue is still stored as null.
                wrapper.Date = wrapper.date;
                wrapper.PrefilledValue = wrapper.prefilledValue;

                // Example: with skipDefaults true and isCurrentDate false, the condition is false,
                // IsCurrentDate is not set, and storage keeps the value it already had. With
                // skipDefaults false, false is written explicitly.
                if (!skipDefaults || wrapper.isCurrentDate)
                {
                    wrapper.IsCurrentDate = wrapper.isCurrentDate;
                }

                if (!skipDefaults || wrapper.allowFiltering)
                {
                    wrapper.AllowFiltering = wrapper.allowFiltering;
                }

                if (!skipDefaults || wrapper.usedAsDocumentName)
                {
                    wrapper.UsedAsDocumentName = wrapper.usedAsDocumentName;
                }

                if (!skipDefaults || wrapper.selectListOnly)
                {
                    wrapper.SelectListOnly = wrapper.selectListOnly;
                }

                // For the integer, the default test is inequality with zero: selectListType 3 is
                // written, and 0 is skipped when skipDefaults is true.
                if (!skipDefaults || wrapper.selectListType != 0)
                {
                    wrapper.SelectListType = wrapper.selectListType;
                }

                if (!skipDefaults || wrapper.assignedInternalSelectList)
                {
                    wrapper.AssignedInternalSelectList = wrapper.assignedInternalSelectList;
                }

                wrapper.Date2 = wrapper.date2;
                wrapper.PrefilledValue2 = wrapper.prefilledValue2;
            }

            /// <summary>
            /// It always sets value to null and returns false, reporting that this type has no
            /// primary key value.
            /// </summary>
            [Preserve]
            public bool TryGetPrimaryKeyValue(RealmObject instance, out object value)
            {
                value = null;
                return false;
            }
        }
    }
}
