/*
 * Stores a dialog numeric field as a Realm object: nullable double values (Value, PrefilledValue
 * and a second pair Value2/PrefilledValue2), a Precision integer, flags and a list type integer.
 * Each property reads and writes private fields while the object is unmanaged, raising a change
 * through RaisePropertyChanged. Once managed, it uses Realm storage keyed by the property name.
 * The nested RealmHelper, linked through the Woven attribute, creates instances. Its CopyToRealm
 * pushes the field values into storage through the setters, skipping false and zero values when
 * asked to.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Realms;
using Realms.Weaving;

namespace Mobile4.PlatformWrappers
{
    /// <summary>
    /// The Woven attribute names the nested RealmHelper as this class's helper. Preserve with
    /// AllMembers keeps members from being removed by the linker.
    /// </summary>
    [Preserve(AllMembers = true)]
    [Woven(typeof(RealmHelper))]
    public class DialogNumericFieldWrapper : RealmObject
    {
        #region Instance Variables

        /// <summary>
        /// The field names differ from the property names: numericValue backs Value and
        /// numericValue2 backs Value2. CopyToRealm relies on that pairing by hand.
        /// </summary>
        private double? numericValue;
        private double? prefilledValue;

        /// <summary>
        /// Precision is a plain int field whose default is 0. That value is skipped in CopyToRealm
        /// when skipDefaults is set.
        /// </summary>
        private int precision;

        private bool allowFiltering;
        private bool usedAsDocumentName;
        private bool selectListOnly;

        private int selectListType;

        private bool assignedInternalSelectList;

        private double? numericValue2;
        private double? prefilledValue2;

        #endregion

        /// <summary>
        /// The property is named Value but backed by numericValue. When managed, the key passed to
        /// storage is nameof(Value), so storage uses the property name and never the field name.
        /// </summary>
        [Preserve, WovenProperty]
        public double? Value
        {
            get
            {
                if (IsManaged)
                {
                    return GetNullableDoubleValue(nameof(Value));
                }

                return this.numericValue;
            }

            // An unmanaged set updates the field and raises a change. A managed set only calls
            // SetNullableDoubleValue.
            set
            {
                if (!IsManaged)
                {
                    this.numericValue = value;
                    RaisePropertyChanged(nameof(Value));
                }
                else
                {
                    SetNullableDoubleValue(nameof(Value), value);
                }
            }
        }

        [Preserve, WovenProperty]
        public double? PrefilledValue
        {
            get
            {
                if (IsManaged)
                {
                    return GetNullableDoubleValue(nameof(PrefilledValue));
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
                    SetNullableDoubleValue(nameof(PrefilledValue), value);
                }
            }
        }

        /// <summary>
        /// It is stored through GetRealmIntegerValue and SetRealmIntegerValue with int as the type
        /// argument, as SelectListType is.
        /// </summary>
        [Preserve, WovenProperty]
        public int Precision
        {
            get
            {
                if (IsManaged)
                {
                    return GetRealmIntegerValue<int>(nameof(Precision));
                }

                return this.precision;
            }
            set
            {
                if (!IsManaged)
                {
                    this.precision = value;
                    RaisePropertyChanged(nameof(Precision));
                }
                else
                {
                    SetRealmIntegerValue<int>(nameof(Precision), value);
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
        /// The second numeric pair is read and written like Value and PrefilledValue. CopyToRealm
        /// writes both unconditionally.
        /// </summary>
        [Preserve, WovenProperty]
        public double? Value2
        {
            get
            {
                if (IsManaged)
                {
                    return GetNullableDoubleValue(nameof(Value2));
                }

                return this.numericValue2;
            }

            set
            {
                if (!IsManaged)
                {
                    this.numericValue2 = value;
                    RaisePropertyChanged(nameof(Value2));
                }
                else
                {
                    SetNullableDoubleValue(nameof(Value2), value);
                }
            }
        }

        [Preserve, WovenProperty]
        public double? PrefilledValue2
        {
            get
            {
                if (IsManaged)
                {
                    return GetNullableDoubleValue(nameof(PrefilledValue2));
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
                    SetNullableDoubleValue(nameof(PrefilledValue2), value);
                }
            }
        }

        /// <summary>
        /// All fields start at their defaults: null for the nullable doubles, false for the flags
        /// and 0 for Precision and SelectListType. CreateInstance calls this constructor.
        /// </summary>
        [Preserve]
        public DialogNumericFieldWrapper()
        {
        }

        /// <summary>
        /// A stateless helper that the Realm library uses for this type. It creates instances and
        /// copies the unmanaged field values into storage.
        /// </summary>
        private class RealmHelper : IRealmObjectHelper
        {
            [Preserve]
            public RealmHelper()
            {
            }

            public RealmObject CreateInstance()
            {
                return new DialogNumericFieldWrapper();
            }

            /// <summary>
            /// The fields are read directly, because the getters of a managed instance would return
            /// stored values rather than the pending ones. The setters then write to storage when
            /// the instance is managed. Otherwise they just reassign the field and raise a change.
            /// </summary>
            [Preserve]
            public void CopyToRealm(RealmObject instance, bool update, bool skipDefaults)
            {
                var wrapper = (DialogNumericFieldWrapper)instance;

                // Nullable doubles have no skipDefaults check, so null values are written too.
                wrapper.Value = wrapper.numericValue;
                wrapper.PrefilledValue = wrapper.prefilledValue;

                // Example: precision 2 is written in either case. Precision 0 is written only when
                // skipDefaults is false, and otherwise storage keeps its current value.
                if (!skipDefaults || wrapper.precision != 0)
                {
                    wrapper.Precision = wrapper.precision;
                }

                // Each flag is copied when skipDefaults is false or the flag is true. With
                // skipDefaults true, false flags are not written.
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

                // SelectListType uses the same nonzero test as Precision.
                if (!skipDefaults || wrapper.selectListType != 0)
                {
                    wrapper.SelectListType = wrapper.selectListType;
                }

                if (!skipDefaults || wrapper.assignedInternalSelectList)
                {
                    wrapper.AssignedInternalSelectList = wrapper.assignedInternalSelectList;
                }

                wrapper.Value2 = wrapper.numericValue2;
                wrapper.PrefilledValue2 = wrapper.prefilledValue2;
            }

            /// <summary>
            /// It returns false with a null value every time, so no primary key value is reported
            /// for this type.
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
