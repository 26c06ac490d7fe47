/*
 * Persists a dialog text field as a Realm object: its text, a prefilled value, a mask with an
 * error text, sample edit text, an auto-number flag, a length and the list-related flags and type
 * shared with the date and numeric wrappers. Properties read and write private fields and raise a
 * change while unmanaged, and go to Realm storage by property name once managed. Unlike the date
 * and numeric wrappers, it has no second value pair. Every field in its CopyToRealm, strings
 * included, is guarded by skipDefaults. The nested RealmHelper, linked by the Woven attribute,
 * creates instances and performs that copy.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Realms;
using Realms.Weaving;

namespace Mobile4.PlatformWrappers
{
    /// <summary>
    /// Woven points the Realm library at the nested RealmHelper for this class. Preserve with
    /// AllMembers keeps its members from linker removal.
    /// </summary>
    [Preserve(AllMembers = true)]
    [Woven(typeof(RealmHelper))]
    public class DialogTextFieldWrapper : RealmObject
    {
        #region Instance Variables

        /// <summary>
        /// The five string fields start as null. In CopyToRealm, null is the default that
        /// skipDefaults can skip, while an empty string is not null and is still copied.
        /// </summary>
        private string text;
        private string prefilledValue;
        private string mask;
        private string maskErrorText;
        private string sampleEditText;

        /// <summary>
        /// The auto-number flag and the integer length below follow the same rule: false and 0 are
        /// treated as defaults in CopyToRealm.
        /// </summary>
        private bool isAutoNumber;

        private int length;

        private bool usedAsDocumentName;
        private bool allowFiltering;
        private bool selectListOnly;

        private int selectListType;

        private bool assignedInternalSelectList;

        #endregion

        /// <summary>
        /// When managed, Text reads and writes storage under the name "Text" through GetStringValue
        /// and SetStringValue. When unmanaged, it uses the text field.
        /// </summary>
        [Preserve, WovenProperty]
        public string Text
        {
            get
            {
                if (IsManaged)
                {
                    return GetStringValue(nameof(Text));
                }

                return this.text;
            }

            // Only the unmanaged branch raises a change through RaisePropertyChanged. The managed
            // branch only passes the value to SetStringValue.
            set
            {
                if (!IsManaged)
                {
                    this.text = value;
                    RaisePropertyChanged(nameof(Text));
                }
                else
                {
                    SetStringValue(nameof(Text), value);
                }
            }
        }

        [Preserve, WovenProperty]
        public string PrefilledValue
        {
            get
            {
                if (IsManaged)
                {
                    return GetStringValue(nameof(PrefilledValue));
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
                    SetStringValue(nameof(PrefilledValue), value);
                }
            }
        }

        /// <summary>
        /// Mask, MaskErrorText and SampleEditText repeat the same managed and unmanaged switch.
        /// Each is keyed in storage by its own property name.
        /// </summary>
        [Preserve, WovenProperty]
        public string Mask
        {
            get
            {
                if (IsManaged)
                {
                    return GetStringValue(nameof(Mask));
                }
                return this.mask;
            }
            set
            {
                if (!IsManaged)
                {
                    this.mask = value;
                    RaisePropertyChanged(nameof(Mask));
                }
                else
                {
                    SetStringValue(nameof(Mask), value);
                }
            }
        }

        [Preserve, WovenProperty]
        public string MaskErrorText
        {
            get
            {
                if (IsManaged)
                {
                    return GetStringValue(nameof(MaskErrorText));
                }
                return this.maskErrorText;
            }
            set
            {
                if (!IsManaged)
                {
                    this.maskErrorText = value;
                    RaisePropertyChanged(nameof(MaskErrorText));
                }
                else
                {
                    SetStringValue(nameof(MaskErrorText), value);
                }
            }
        }

        [Preserve, WovenProperty]
        public string SampleEditText
        {
            get
            {
                if (IsManaged)
                {
                    return GetStringValue(nameof(SampleEditText));
                }
                return this.sampleEditText;
            }
            set
            {
                if (!IsManaged)
                {
                    this.sampleEditText = value;
                    RaisePropertyChanged(nameof(SampleEditText));
                }
                else
                {
                    SetStringValue(nameof(SampleEditText), value);
                }
            }
        }

        [Preserve, WovenProperty]
        public bool IsAutoNumber
        {
            get
            {
                if (IsManaged)
                {
                    return GetBooleanValue(nameof(IsAutoNumber));
                }

                return this.isAutoNumber;
            }
            set
            {
                if (!IsManaged)
                {
                    this.isAutoNumber = value;
                    RaisePropertyChanged(nameof(IsAutoNumber));
                }
                else
                {
                    SetBooleanValue(nameof(IsAutoNumber), value);
                }
            }
        }

        /// <summary>
        /// Length is stored through the RealmInteger accessors with int as the type argument.
        /// </summary>
        [Preserve, WovenProperty]
        public int Length
        {
            get
            {
                if (IsManaged)
                {
                    return GetRealmIntegerValue<int>(nameof(Length));
                }

                return this.length;
            }
            set
            {
                if (!IsManaged)
                {
                    this.length = value;
                    RaisePropertyChanged(nameof(Length));
                }
                else
                {
                    SetRealmIntegerValue<int>(nameof(Length), value);
                }
            }
        }

        /// <summary>
        /// The boolean flags here are declared in a different order from the date and numeric
        /// wrappers. CopyToRealm follows this file's declaration order, and each flag is copied
        /// independently, so order does not change the result.
        /// </summary>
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
        /// All fields start at defaults: null strings, false flags and 0 for Length and
        /// SelectListType. CreateInstance uses this constructor.
        /// </summary>
        [Preserve]
        public DialogTextFieldWrapper()
        {
        }

        /// <summary>
        /// A stateless helper for the Realm library. It creates instances of this class and copies
        /// their unmanaged field values into storage.
        /// </summary>
        private class RealmHelper : IRealmObjectHelper
        {
            [Preserve]
            public RealmHelper()
            {
            }

            public RealmObject CreateInstance()
            {
                return new DialogTextFieldWrapper();
            }

            /// <summary>
            /// The fields are read directly because, once the instance is managed, the getters
            /// return stored values rather than the pending field values. Each value then goes
            /// through its public setter. That setter writes storage when managed, and otherwise
            /// only reassigns the field and raises a change.
            /// </summary>
            [Preserve]
            public void CopyToRealm(RealmObject instance, bool update, bool skipDefaults)
            {
                var wrapper = (DialogTextFieldWrapper)instance;

                // Example with skipDefaults true: text null is skipped, text "" is written because
                // it is not null, and text "abc" is written. With skipDefaults false, every value
                // is written, including null.
                if (!skipDefaults || wrapper.text != null)
                {
                    wrapper.Text = wrapper.text;
                }

                if (!skipDefaults || wrapper.prefilledValue != null)
                {
                    wrapper.PrefilledValue = wrapper.prefilledValue;
                }

                if (!skipDefaults || wrapper.mask != null)
                {
                    wrapper.Mask = wrapper.mask;
                }

                if (!skipDefaults || wrapper.maskErrorText != null)
                {
                    wrapper.MaskErrorText = wrapper.maskErrorText;
                }

                if (!skipDefaults || wrapper.sampleEditText != null)
                {
                    wrapper.SampleEditText = wrapper.sampleEditText;
                }

                // The flag is written when skipDefaults is false or it is true. A false flag under
                // skipDefaults leaves storage unchanged.
                if (!skipDefaults || wrapper.isAutoNumber)
                {
                    wrapper.IsAutoNumber = wrapper.isAutoNumber;
                }

                // Length 10 is written in either case. Length 0 is written only when skipDefaults
                // is false.
                if (!skipDefaults || wrapper.length != 0)
                {
                    wrapper.Length = wrapper.length;
                }

                if (!skipDefaults || wrapper.usedAsDocumentName)
                {
                    wrapper.UsedAsDocumentName = wrapper.usedAsDocumentName;
                }

                if (!skipDefaults || wrapper.allowFiltering)
                {
                    wrapper.AllowFiltering = wrapper.allowFiltering;
                }

                if (!skipDefaults || wrapper.selectListOnly)
                {
                    wrapper.SelectListOnly = wrapper.selectListOnly;
                }

                // SelectListType uses the same nonzero test as Length.
                if (!skipDefaults || wrapper.selectListType != 0)
                {
                    wrapper.SelectListType = wrapper.selectListType;
                }

                if (!skipDefaults || wrapper.assignedInternalSelectList)
                {
                    wrapper.AssignedInternalSelectList = wrapper.assignedInternalSelectList;
                }
            }

            /// <summary>
            /// It always sets value to null and returns false, so no primary key value is reported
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
