/*
 * Two Realm-persisted model types: one holds two lists of keyword objects, the other a flat set of
 * stamp and font settings made of flags, numbers and strings. Each property reads and writes Realm
 * storage once the object is managed, and a private backing field while it is not, so an object
 * can be filled in memory and added later. When such an object is added, the nested RealmHelper's
 * CopyToRealm moves the backing-field values into storage through the same public properties,
 * optionally skipping values still at their type default. CreateInstance supplies blank objects,
 * and TryGetPrimaryKeyValue reports that neither type has a primary key.
 */
namespace Mobile4.PlatformWrappers
{
    using System.Collections.Generic;
    using Realms;
    using Realms.Weaving;

    /// <summary>
    /// The Woven attribute ties the class to its nested RealmHelper, which is how Realm reaches
    /// CreateInstance, CopyToRealm and the primary-key lookup for this type. Preserve with
    /// AllMembers keeps every member from being stripped by the linker even when no app code
    /// references it directly.
    /// </summary>
    [Realms.WovenAttribute(typeof(DecisionMultiSelectFieldWrapper.RealmHelper))]
    [Realms.PreserveAttribute(AllMembers = true)]
    public class DecisionMultiSelectFieldWrapper : RealmObject
    {
        /// <summary>
        /// List property with a getter only, so callers change its contents in place rather than
        /// assigning a new list. The list is built once and cached in the values field. While the
        /// object is unmanaged it is a plain List held only in memory; once managed, the getter
        /// binds to the Realm list stored under the property's name.
        /// </summary>
        [Realms.PreserveAttribute()]
        [Realms.WovenPropertyAttribute()]
        public System.Collections.Generic.IList<KeywordWrapper> Values
        {
            get
            {
                // A null field means no list has been built yet, or that CopyToRealm has just
                // cleared it to force a rebind; either way, this read decides which kind of list
                // to create.
                if ((values == null))
                {
                    if (IsManaged)
                    {
                        // nameof keeps the storage key equal to the property name, so renaming the
                        // property changes which stored list is read.
                        values = GetListValue<KeywordWrapper>(nameof(Values));
                    }
                    else
                    {
                        // An unmanaged object has no storage, so items added here live only in
                        // this field until CopyToRealm copies them.
                        values = new System.Collections.Generic.List<KeywordWrapper>();
                    }
                }
                // Later reads return this same cached instance, so a list obtained before the
                // object became managed stays the in-memory one until the field is cleared.
                return this.values;
            }
        }

        /// <summary>
        /// Same lazy, cached pattern as Values, backed by the prefilledValues field; the two lists
        /// are built and copied independently of each other.
        /// </summary>
        [Realms.PreserveAttribute()]
        [Realms.WovenPropertyAttribute()]
        public System.Collections.Generic.IList<KeywordWrapper> PrefilledValues
        {
            get
            {
                if ((prefilledValues == null))
                {
                    if (IsManaged)
                    {
                        prefilledValues = GetListValue<KeywordWrapper>(nameof(PrefilledValues));
                    }
                    else
                    {
                        prefilledValues = new System.Collections.Generic.List<KeywordWrapper>();
                    }
                }
                return this.prefilledValues;
            }
        }

        /// <summary>
        /// Parameterless constructor used by CreateInstance; it sets nothing, so both list fields
        /// start as null and are created on first read.
        /// </summary>
        [Realms.PreserveAttribute()]
        public DecisionMultiSelectFieldWrapper()
        {
        }

        #region Weaved code

        /// <summary>
        /// Per-type helper Realm uses to create, populate and inspect objects of this class; it
        /// keeps no state of its own between calls.
        /// </summary>
        private class RealmHelper : IRealmObjectHelper
        {
            /// <summary>
            /// Returns a fresh object with both list fields null, created through the preserved
            /// parameterless constructor.
            /// </summary>
            public RealmObject CreateInstance()
            {
                return new DecisionMultiSelectFieldWrapper();
            }

            /// <summary>
            /// Copies the in-memory lists of an object being added into its stored lists. Each list
            /// is handled the same way: keep the cached list in a local, null the field, clear the
            /// stored list unless defaults are skipped, then add every item to the Realm and append
            /// it. With skipDefaults true a list that was never created is left untouched; with it
            /// false the stored list is cleared even when there is nothing to copy.
            /// </summary>
            [Realms.PreserveAttribute()]
            public void CopyToRealm(RealmObject instance, bool update, bool skipDefaults)
            {
                var typedInstance = ((DecisionMultiSelectFieldWrapper)(instance));
                // Runs unless defaults are skipped and the list was never created; a created but
                // empty list still enters this block, though its loop does nothing.
                if ((skipDefaults == false || typedInstance.values != null))
                {
                    // The local keeps the items collected while unmanaged, because the next step
                    // drops the field, which is the only reference to them.
                    var value = typedInstance.values;
                    // Nulling the field makes the next Values read rebuild the list; if the
                    // instance is managed by then, that read returns the Realm-backed list, so the
                    // loop below writes into storage instead of appending to the same list it is
                    // reading from.
                    typedInstance.values = null;
                    if ((skipDefaults == false))
                    {
                        // Clearing first makes the stored list hold exactly the copied items;
                        // without it, any entries already in the stored list would stay ahead of
                        // the copied ones.
                        typedInstance.Values.Clear();
                    }
                    if ((value != null))
                    {
                        // Example: keywords A and B collected while unmanaged. The first pass adds
                        // A to the Realm and appends it, the second does the same for B, leaving
                        // the stored list as A, B in the original order.
                        for (var i = 0; (i < value.Count); i = (i + 1))
                        {
                            // Each keyword is added to the Realm first, with the caller's update
                            // flag passed on, before it is appended to the list.
                            typedInstance.Realm.Add(value[i], update);
                            typedInstance.Values.Add(value[i]);
                        }
                    }
                }
                // Same steps for PrefilledValues, using separate locals so the two lists never
                // mix.
                if ((skipDefaults == false || typedInstance.prefilledValues != null))
                {
                    var value1 = typedInstance.prefilledValues;
                    typedInstance.prefilledValues = null;
                    if ((skipDefaults == false))
                    {
                        typedInstance.PrefilledValues.Clear();
                    }
                    if ((value1 != null))
                    {
                        for (var i1 = 0; (i1 < value1.Count); i1 = (i1 + 1))
                        {
                            // A keyword present in both lists is passed to Realm.Add once from
                            // each loop.
                            typedInstance.Realm.Add(value1[i1], update);
                            typedInstance.PrefilledValues.Add(value1[i1]);
                        }
                    }
                }
            }

            /// <summary>
            /// Reports that the type has no primary key: value is null and the result false, so the
            /// helper gives Realm no key to look objects up by.
            /// </summary>
            [Realms.PreserveAttribute()]
            public bool TryGetPrimaryKeyValue(RealmObject instance, out object value)
            {
                value = null;
                return false;
            }

            /// <summary>
            /// Empty constructor marked Preserve so the helper can still be created after linking.
            /// </summary>
            [Realms.PreserveAttribute()]
            public RealmHelper()
            {
            }
        }
        #endregion

        /// <summary>
        /// Backing list for Values: null until first read, and reset to null by CopyToRealm while
        /// the items are moved.
        /// </summary>
        System.Collections.Generic.IList<Mobile4.PlatformWrappers.KeywordWrapper> values;
        /// <summary>
        /// Backing list for PrefilledValues, with the same lifecycle as values.
        /// </summary>
        System.Collections.Generic.IList<Mobile4.PlatformWrappers.KeywordWrapper> prefilledValues;
    }

    /// <summary>
    /// Settings object with no lists or links: every property is a bool, int or string, so copying
    /// into storage is a plain write per field.
    /// </summary>
    [Realms.WovenAttribute(typeof(DecisionStampSettingsWrapper.RealmHelper))]
    [Realms.PreserveAttribute(AllMembers = true)]
    public class DecisionStampSettingsWrapper : RealmObject
    {
        /// <summary>
        /// Every scalar property here follows one pattern: when managed, get and set go straight to
        /// storage by property name; when unmanaged, they use the backing field, and only the
        /// unmanaged setter raises PropertyChanged here. No comparison is made, so setting the same
        /// value again still raises the event.
        /// </summary>
        [Realms.PreserveAttribute()]
        [Realms.WovenPropertyAttribute()]
        public bool UseUserName
        {
            get
            {
                // IsManaged is checked on every access, so the object switches from field reads to
                // storage reads as soon as it becomes managed, and the backing field is no longer
                // consulted after that.
                if (IsManaged)
                {
                    return GetBooleanValue(nameof(UseUserName));
                }
                else
                {
                    return useUserName;
                }
            }
            set
            {
                if (IsManaged)
                {
                    SetBooleanValue(nameof(UseUserName), value);
                }
                else
                {
                    // The field is written before the event is raised, so handlers that read
                    // UseUserName see the new value.
                    this.useUserName = value;
                    RaisePropertyChanged(nameof(UseUserName));
                }
            }
        }

        [Realms.PreserveAttribute()]
        [Realms.WovenPropertyAttribute()]
        public bool UseStampDate
        {
            get
            {
                if (IsManaged)
                {
                    return GetBooleanValue(nameof(UseStampDate));
                }
                else
                {
                    return useStampDate;
                }
            }
            set
            {
                if (IsManaged)
                {
                    SetBooleanValue(nameof(UseStampDate), value);
                }
                else
                {
                    this.useStampDate = value;
                    RaisePropertyChanged(nameof(UseStampDate));
                }
            }
        }

        [Realms.PreserveAttribute()]
        [Realms.WovenPropertyAttribute()]
        public bool UseStampTime
        {
            get
            {
                if (IsManaged)
                {
                    return GetBooleanValue(nameof(UseStampTime));
                }
                else
                {
                    return useStampTime;
                }
            }
            set
            {
                if (IsManaged)
                {
                    SetBooleanValue(nameof(UseStampTime), value);
                }
                else
                {
                    this.useStampTime = value;
                    RaisePropertyChanged(nameof(UseStampTime));
                }
            }
        }

        /// <summary>
        /// Strings may be null; a null ActivityName counts as the default and is not written by
        /// CopyToRealm when skipDefaults is true.
        /// </summary>
        [Realms.PreserveAttribute()]
        [Realms.WovenPropertyAttribute()]
        public string ActivityName
        {
            get
            {
                if (IsManaged)
                {
                    // Once managed, the value comes from storage; whatever remains in activityName
                    // is no longer read by this getter.
                    return GetStringValue(nameof(ActivityName));
                }
                else
                {
                    return activityName;
                }
            }
            set
            {
                if (IsManaged)
                {
                    SetStringValue(nameof(ActivityName), value);
                }
                else
                {
                    this.activityName = value;
                    RaisePropertyChanged(nameof(ActivityName));
                }
            }
        }

        [Realms.PreserveAttribute()]
        [Realms.WovenPropertyAttribute()]
        public bool UseDecisionName
        {
            get
            {
                if (IsManaged)
                {
                    return GetBooleanValue(nameof(UseDecisionName));
                }
                else
                {
                    return useDecisionName;
                }
            }
            set
            {
                if (IsManaged)
                {
                    SetBooleanValue(nameof(UseDecisionName), value);
                }
                else
                {
                    this.useDecisionName = value;
                    RaisePropertyChanged(nameof(UseDecisionName));
                }
            }
        }

        /// <summary>
        /// Same bool pattern as UseUserName, with its own backing field and storage column.
        /// </summary>
        [Realms.PreserveAttribute()]
        [Realms.WovenPropertyAttribute()]
        public bool UseFrame
        {
            get
            {
                if (IsManaged)
                {
                    return GetBooleanValue(nameof(UseFrame));
                }
                else
                {
                    return useFrame;
                }
            }
            set
            {
                if (IsManaged)
                {
                    SetBooleanValue(nameof(UseFrame), value);
                }
                else
                {
                    this.useFrame = value;
                    RaisePropertyChanged(nameof(UseFrame));
                }
            }
        }

        [Realms.PreserveAttribute()]
        [Realms.WovenPropertyAttribute()]
        public bool IsSignature
        {
            get
            {
                if (IsManaged)
                {
                    return GetBooleanValue(nameof(IsSignature));
                }
                else
                {
                    return isSignature;
                }
            }
            set
            {
                if (IsManaged)
                {
                    SetBooleanValue(nameof(IsSignature), value);
                }
                else
                {
                    this.isSignature = value;
                    RaisePropertyChanged(nameof(IsSignature));
                }
            }
        }

        /// <summary>
        /// Font name for the InfoFontFamily group; a null name is treated as unset when defaults
        /// are skipped.
        /// </summary>
        [Realms.PreserveAttribute()]
        [Realms.WovenPropertyAttribute()]
        public string InfoFontFamilyFontName
        {
            get
            {
                if (IsManaged)
                {
                    return GetStringValue(nameof(InfoFontFamilyFontName));
                }
                else
                {
                    return infoFontFamilyFontName;
                }
            }
            set
            {
                if (IsManaged)
                {
                    SetStringValue(nameof(InfoFontFamilyFontName), value);
                }
                else
                {
                    this.infoFontFamilyFontName = value;
                    RaisePropertyChanged(nameof(InfoFontFamilyFontName));
                }
            }
        }

        /// <summary>
        /// Integer properties go through Realm's integer accessors with int as the stored type.
        /// </summary>
        [Realms.PreserveAttribute()]
        [Realms.WovenPropertyAttribute()]
        public int InfoFontFamilyFontSize
        {
            get
            {
                if (IsManaged)
                {
                    // GetRealmIntegerValue returns Realm's integer wrapper rather than int, so the
                    // explicit cast turns it back into a plain int.
                    return (int)GetRealmIntegerValue<int>(nameof(InfoFontFamilyFontSize));
                }
                else
                {
                    return infoFontFamilyFontSize;
                }
            }
            set
            {
                if (IsManaged)
                {
                    // The int is passed on as is; a value of 0 equals the type default and so is
                    // skipped by CopyToRealm when skipDefaults is true.
                    SetRealmIntegerValue<int>(nameof(InfoFontFamilyFontSize), value);
                }
                else
                {
                    this.infoFontFamilyFontSize = value;
                    RaisePropertyChanged(nameof(InfoFontFamilyFontSize));
                }
            }
        }

        [Realms.PreserveAttribute()]
        [Realms.WovenPropertyAttribute()]
        public int InfoFontFamilySpacing
        {
            get
            {
                if (IsManaged)
                {
                    return (int)GetRealmIntegerValue<int>(nameof(InfoFontFamilySpacing));
                }
                else
                {
                    return infoFontFamilySpacing;
                }
            }
            set
            {
                if (IsManaged)
                {
                    SetRealmIntegerValue<int>(nameof(InfoFontFamilySpacing), value);
                }
                else
                {
                    this.infoFontFamilySpacing = value;
                    RaisePropertyChanged(nameof(InfoFontFamilySpacing));
                }
            }
        }

        /// <summary>
        /// The four InfoFontFamily style flags that follow each have their own field and column, so
        /// setting one leaves the others unchanged.
        /// </summary>
        [Realms.PreserveAttribute()]
        [Realms.WovenPropertyAttribute()]
        public bool InfoFontFamilyBold
        {
            get
            {
                if (IsManaged)
                {
                    return GetBooleanValue(nameof(InfoFontFamilyBold));
                }
                else
                {
                    return infoFontFamilyBold;
                }
            }
            set
            {
                if (IsManaged)
                {
                    SetBooleanValue(nameof(InfoFontFamilyBold), value);
                }
                else
                {
                    this.infoFontFamilyBold = value;
                    RaisePropertyChanged(nameof(InfoFontFamilyBold));
                }
            }
        }

        [Realms.PreserveAttribute()]
        [Realms.WovenPropertyAttribute()]
        public bool InfoFontFamilyItalic
        {
            get
            {
                if (IsManaged)
                {
                    return GetBooleanValue(nameof(InfoFontFamilyItalic));
                }
                else
                {
                    return infoFontFamilyItalic;
                }
            }
            set
            {
                if (IsManaged)
                {
                    SetBooleanValue(nameof(InfoFontFamilyItalic), value);
                }
                else
                {
                    this.infoFontFamilyItalic = value;
                    RaisePropertyChanged(nameof(InfoFontFamilyItalic));
                }
            }
        }

        [Realms.PreserveAttribute()]
        [Realms.WovenPropertyAttribute()]
        public bool InfoFontFamilyStrikeThrough
        {
            get
            {
                if (IsManaged)
                {
                    return GetBooleanValue(nameof(InfoFontFamilyStrikeThrough));
                }
                else
                {
                    return infoFontFamilyStrikeThrough;
                }
            }
            set
            {
                if (IsManaged)
                {
                    SetBooleanValue(nameof(InfoFontFamilyStrikeThrough), value);
                }
                else
                {
                    this.infoFontFamilyStrikeThrough = value;
                    RaisePropertyChanged(nameof(InfoFontFamilyStrikeThrough));
                }
            }
        }

        [Realms.PreserveAttribute()]
        [Realms.WovenPropertyAttribute()]
        public bool InfoFontFamilyUnderlined
        {
            get
            {
                if (IsManaged)
                {
                    return GetBooleanValue(nameof(InfoFontFamilyUnderlined));
                }
                else
                {
                    return infoFontFamilyUnderlined;
                }
            }
            set
            {
                if (IsManaged)
                {
                    SetBooleanValue(nameof(InfoFontFamilyUnderlined), value);
                }
                else
                {
                    this.infoFontFamilyUnderlined = value;
                    RaisePropertyChanged(nameof(InfoFontFamilyUnderlined));
                }
            }
        }

        /// <summary>
        /// The StampFont properties mirror the InfoFontFamily group one for one but use separate
        /// fields and columns, so the two font groups never share values.
        /// </summary>
        [Realms.PreserveAttribute()]
        [Realms.WovenPropertyAttribute()]
        public string StampFontFontName
        {
            get
            {
                if (IsManaged)
                {
                    return GetStringValue(nameof(StampFontFontName));
                }
                else
                {
                    return stampFontFontName;
                }
            }
            set
            {
                if (IsManaged)
                {
                    SetStringValue(nameof(StampFontFontName), value);
                }
                else
                {
                    this.stampFontFontName = value;
                    RaisePropertyChanged(nameof(StampFontFontName));
                }
            }
        }

        /// <summary>
        /// Same integer handling as InfoFontFamilyFontSize; with defaults skipped, a size of 0 is
        /// not written and cannot be told apart from one never set.
        /// </summary>
        [Realms.PreserveAttribute()]
        [Realms.WovenPropertyAttribute()]
        public int StampFontFontSize
        {
            get
            {
                if (IsManaged)
                {
                    return (int)GetRealmIntegerValue<int>(nameof(StampFontFontSize));
                }
                else
                {
                    return stampFontFontSize;
                }
            }
            set
            {
                if (IsManaged)
                {
                    SetRealmIntegerValue<int>(nameof(StampFontFontSize), value);
                }
                else
                {
                    this.stampFontFontSize = value;
                    RaisePropertyChanged(nameof(StampFontFontSize));
                }
            }
        }

        /// <summary>
        /// Spacing uses the same int accessors; 0 is its skipped default.
        /// </summary>
        [Realms.PreserveAttribute()]
        [Realms.WovenPropertyAttribute()]
        public int StampFontSpacing
        {
            get
            {
                if (IsManaged)
                {
                    return (int)GetRealmIntegerValue<int>(nameof(StampFontSpacing));
                }
                else
                {
                    return stampFontSpacing;
                }
            }
            set
            {
                if (IsManaged)
                {
                    SetRealmIntegerValue<int>(nameof(StampFontSpacing), value);
                }
                else
                {
                    this.stampFontSpacing = value;
                    RaisePropertyChanged(nameof(StampFontSpacing));
                }
            }
        }

        [Realms.PreserveAttribute()]
        [Realms.WovenPropertyAttribute()]
        public bool StampFontBold
        {
            get
            {
                if (IsManaged)
                {
                    return GetBooleanValue(nameof(StampFontBold));
                }
                else
                {
                    return stampFontBold;
                }
            }
            set
            {
                if (IsManaged)
                {
                    SetBooleanValue(nameof(StampFontBold), value);
                }
                else
                {
                    this.stampFontBold = value;
                    RaisePropertyChanged(nameof(StampFontBold));
                }
            }
        }

        [Realms.PreserveAttribute()]
        [Realms.WovenPropertyAttribute()]
        public bool StampFontItalic
        {
            get
            {
                if (IsManaged)
                {
                    return GetBooleanValue(nameof(StampFontItalic));
                }
                else
                {
                    return stampFontItalic;
                }
            }
            set
            {
                if (IsManaged)
                {
                    SetBooleanValue(nameof(StampFontItalic), value);
                }
                else
                {
                    this.stampFontItalic = value;
                    RaisePropertyChanged(nameof(StampFontItalic));
                }
            }
        }

        [Realms.PreserveAttribute()]
        [Realms.WovenPropertyAttribute()]
        public bool StampFontStrikeThrough
        {
            get
            {
                if (IsManaged)
                {
                    return GetBooleanValue(nameof(StampFontStrikeThrough));
                }
                else
                {
                    return stampFontStrikeThrough;
                }
            }
            set
            {
                if (IsManaged)
                {
                    SetBooleanValue(nameof(StampFontStrikeThrough), value);
                }
                else
                {
                    this.stampFontStrikeThrough = value;
                    RaisePropertyChanged(nameof(StampFontStrikeThrough));
                }
            }
        }

        [Realms.PreserveAttribute()]
        [Realms.WovenPropertyAttribute()]
        public bool StampFontUnderlined
        {
            get
            {
                if (IsManaged)
                {
                    return GetBooleanValue(nameof(StampFontUnderlined));
                }
                else
                {
                    return stampFontUnderlined;
                }
            }
            set
            {
                if (IsManaged)
                {
                    SetBooleanValue(nameof(StampFontUnderlined), value);
                }
                else
                {
                    this.stampFontUnderlined = value;
                    RaisePropertyChanged(nameof(StampFontUnderlined));
                }
            }
        }

        /// <summary>
        /// Parameterless constructor used by CreateInstance; all backing fields start at false, 0
        /// or null, the values CopyToRealm treats as defaults.
        /// </summary>
        [Realms.PreserveAttribute()]
        public DecisionStampSettingsWrapper()
        {
        }

        #region Weaved code

        /// <summary>
        /// Helper Realm uses for this type; it has the same shape as the one for
        /// DecisionMultiSelectFieldWrapper and likewise holds no state.
        /// </summary>
        private class RealmHelper : IRealmObjectHelper
        {
            public RealmObject CreateInstance()
            {
                return new DecisionStampSettingsWrapper();
            }

            /// <summary>
            /// Writes each backing field through its public property, one check per property in
            /// declaration order. Because the properties test IsManaged, these assignments reach
            /// storage when the instance is managed; otherwise they just store each field into
            /// itself and raise PropertyChanged. With skipDefaults true, only values that differ
            /// from their type default are written.
            /// </summary>
            [Realms.PreserveAttribute()]
            public void CopyToRealm(RealmObject instance, bool update, bool skipDefaults)
            {
                var typedInstance = ((DecisionStampSettingsWrapper)(instance));
                // Example with skipDefaults true: useUserName true is written, while a false
                // useStampDate on the next check is skipped and its stored column keeps whatever
                // it already holds. With skipDefaults false both are written, so a false
                // overwrites a stored true.
                if ((skipDefaults == false || typedInstance.useUserName != default(bool)))
                {
                    typedInstance.UseUserName = typedInstance.useUserName;
                }
                if ((skipDefaults == false || typedInstance.useStampDate != default(bool)))
                {
                    typedInstance.UseStampDate = typedInstance.useStampDate;
                }
                if ((skipDefaults == false || typedInstance.useStampTime != default(bool)))
                {
                    typedInstance.UseStampTime = typedInstance.useStampTime;
                }
                // For strings the default test is a null check, so any non-null name is written.
                if ((skipDefaults == false || typedInstance.activityName != null))
                {
                    typedInstance.ActivityName = typedInstance.activityName;
                }
                if ((skipDefaults == false || typedInstance.useDecisionName != default(bool)))
                {
                    typedInstance.UseDecisionName = typedInstance.useDecisionName;
                }
                if ((skipDefaults == false || typedInstance.useFrame != default(bool)))
                {
                    typedInstance.UseFrame = typedInstance.useFrame;
                }
                if ((skipDefaults == false || typedInstance.isSignature != default(bool)))
                {
                    typedInstance.IsSignature = typedInstance.isSignature;
                }
                if ((skipDefaults == false || typedInstance.infoFontFamilyFontName != null))
                {
                    typedInstance.InfoFontFamilyFontName = typedInstance.infoFontFamilyFontName;
                }
                // Example: with skipDefaults true, an infoFontFamilyFontSize of 12 is written,
                // while an infoFontFamilySpacing of 0 on the next check is skipped.
                if ((skipDefaults == false || typedInstance.infoFontFamilyFontSize != default(int)))
                {
                    typedInstance.InfoFontFamilyFontSize = typedInstance.infoFontFamilyFontSize;
                }
                if ((skipDefaults == false || typedInstance.infoFontFamilySpacing != default(int)))
                {
                    typedInstance.InfoFontFamilySpacing = typedInstance.infoFontFamilySpacing;
                }
                if ((skipDefaults == false || typedInstance.infoFontFamilyBold != default(bool)))
                {
                    typedInstance.InfoFontFamilyBold = typedInstance.infoFontFamilyBold;
                }
                if ((skipDefaults == false || typedInstance.infoFontFamilyItalic != default(bool)))
                {
                    typedInstance.InfoFontFamilyItalic = typedInstance.infoFontFamilyItalic;
                }
                if ((skipDefaults == false || typedInstance.infoFontFamilyStrikeThrough != default(bool)))
                {
                    typedInstance.InfoFontFamilyStrikeThrough = typedInstance.infoFontFamilyStrikeThrough;
                }
                if ((skipDefaults == false || typedInstance.infoFontFamilyUnderlined != default(bool)))
                {
                    typedInstance.InfoFontFamilyUnderlined = typedInstance.infoFontFamilyUnderlined;
                }
                // The StampFont checks repeat the InfoFontFamily ones field for field, so adding a
                // property to either group needs its own check here.
                if ((skipDefaults == false || typedInstance.stampFontFontName != null))
                {
                    typedInstance.StampFontFontName = typedInstance.stampFontFontName;
                }
                if ((skipDefaults == false || typedInstance.stampFontFontSize != default(int)))
                {
                    typedInstance.StampFontFontSize = typedInstance.stampFontFontSize;
                }
                if ((skipDefaults == false || typedInstance.stampFontSpacing != default(int)))
                {
                    typedInstance.StampFontSpacing = typedInstance.stampFontSpacing;
                }
                if ((skipDefaults == false || typedInstance.stampFontBold != default(bool)))
                {
                    typedInstance.StampFontBold = typedInstance.stampFontBold;
                }
                if ((skipDefaults == false || typedInstance.stampFontItalic != default(bool)))
                {
                    typedInstance.StampFontItalic = typedInstance.stampFontItalic;
                }
                if ((skipDefaults == false || typedInstance.stampFontStrikeThrough != default(bool)))
                {
                    typedInstance.StampFontStrikeThrough = typedInstance.stampFontStrikeThrough;
                }
                if ((skipDefaults == false || typedInstance.stampFontUnderlined != default(bool)))
                {
                    typedInstance.StampFontUnderlined = typedInstance.stampFontUnderlined;
                }
            }

            /// <summary>
            /// Same as the other helper: no primary key is reported, and value is always null.
            /// </summary>
            [Realms.PreserveAttribute()]
            public bool TryGetPrimaryKeyValue(RealmObject instance, out object value)
            {
                value = null;
                return false;
            }

            /// <summary>
            /// Empty constructor marked Preserve so the helper can still be created after linking.
            /// </summary>
            [Realms.PreserveAttribute()]
            public RealmHelper()
            {
            }
        }
        #endregion

        /// <summary>
        /// Backing fields hold values only while the object is unmanaged. CopyToRealm reads them
        /// directly rather than through the properties, because once the object is managed the
        /// getters would return storage values instead.
        /// </summary>
        bool useUserName;
        bool useStampDate;
        bool useStampTime;
        string activityName;
        bool useDecisionName;
        bool useFrame;
        bool isSignature;
        /// <summary>
        /// InfoFontFamily fields, read by CopyToRealm in the same order as the properties are
        /// declared.
        /// </summary>
        string infoFontFamilyFontName;
        int infoFontFamilyFontSize;
        int infoFontFamilySpacing;
        bool infoFontFamilyBold;
        bool infoFontFamilyItalic;
        bool infoFontFamilyStrikeThrough;
        bool infoFontFamilyUnderlined;
        /// <summary>
        /// StampFont fields, parallel to the InfoFontFamily ones and copied separately.
        /// </summary>
        string stampFontFontName;
        int stampFontFontSize;
        int stampFontSpacing;
        bool stampFontBold;
        bool stampFontItalic;
        bool stampFontStrikeThrough;
        bool stampFontUnderlined;
    }
}
