// Stands in for the attributes of the object database (namespace Realms): part of a small working
// replacement of the object database. The store reads Ignored, PrimaryKey and Woven; Preserve and
// WovenProperty only mark members, as in the original.
using System;

namespace Realms
{
    /// <summary>
    /// Keeps members from being trimmed away; has no effect here.
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class PreserveAttribute : Attribute
    {
        public bool AllMembers;

        public bool Conditional;

        public PreserveAttribute()
        {
        }

        public PreserveAttribute(bool allMembers, bool conditional)
        {
            AllMembers = allMembers;
            Conditional = conditional;
        }
    }

    /// <summary>
    /// Marks a class whose stored properties were already rewritten into accessor calls; names the
    /// helper class that copies an unmanaged object's values into the store when it is added.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class WovenAttribute : Attribute
    {
        public WovenAttribute(Type type)
        {
            HelperType = type;
        }

        internal Type HelperType { get; }
    }

    /// <summary>
    /// Marks a stored property.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class WovenPropertyAttribute : Attribute
    {
    }

    /// <summary>
    /// A property the store does not keep.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class IgnoredAttribute : Attribute
    {
    }

    /// <summary>
    /// The property whose value is unique among the objects of its class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class PrimaryKeyAttribute : Attribute
    {
    }
}
