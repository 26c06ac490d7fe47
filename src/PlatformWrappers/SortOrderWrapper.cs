using System;
using Realms;

namespace Mobile4.PlatformWrappers
{
  /// <summary>
  /// A wrapper class for SortOrder.
  /// </summary>
  [Preserve(true, false)]
  [Woven(typeof(RealmHelper))]
  public class SortOrderWrapper : RealmObject
  {
    #region Constants

    /// <summary>
    /// The ID for a document extension filter.
    /// </summary>
    public static readonly String Type_Id = "DWEXTENSION";

    /// <summary>
    /// The Id for a dialog/sort field of the last modified date.
    /// </summary>
    public static readonly String Store_Date_Id = "DWSTOREDATETIME";

    #endregion

    /// <summary>
    /// Backing fields are used only while unmanaged; once stored, the properties go through the
    /// Realm.
    /// </summary>
    private string field;
    private int sortDirection;

    [Preserve]
    public SortOrderWrapper()
    {
    }

    #region RealmObjectHelper

    // ReSharper disable once ClassNeverInstantiated.Local
    class RealmHelper : Realms.Weaving.IRealmObjectHelper
    {
      [Preserve]
      public RealmHelper()
      {
      }

      /// <summary>
      /// Realm calls this to build an empty instance when it reads a stored sort order.
      /// </summary>
      public RealmObject CreateInstance() => new SortOrderWrapper();

      [Preserve]
      public void CopyToRealm(RealmObject instance, bool update, bool skipDefaults)
      {
        // ReSharper disable InconsistentNaming
        var obj = (SortOrderWrapper)instance;

        // With skipDefaults set, a null field or a zero direction is not written; zero is also
        // Ascending, so an ascending order keeps whatever value is already stored.
        if (!skipDefaults || obj.field != null)
        {
          obj.Field = obj.field;
        }

        if (!skipDefaults || obj.sortDirection != default(int))
        {
          obj.SortDirection = obj.sortDirection;
        }
        // ReSharper restore InconsistentNaming
      }

      [Preserve]
      public bool TryGetPrimaryKeyValue(RealmObject instance, out object value)
      {
        // Sort orders have no primary key, so Realm cannot match stored objects by key.
        value = null;
        return false;
      }
    }

    #endregion

    #region Properties

    /// <summary>
    /// Gets or sets the field to sort by ( if type = DOCFIELD ). 
    /// Format: http://&lt;server&gt;/DocuWare/Platform/FileCabinets/&lt;guid&gt;/Dialogs/&lt;id&gt;/FieldType/int
    /// </summary>
    [Preserve, WovenProperty]
    public string Field
    {
      get
      {
        if (IsManaged)
        {
          return GetStringValue(nameof(Field));
        }
        else
        {
          return this.field;
        }
      }

      // ReSharper disable once ValueParameterNotUsed
      set
      {
        if (IsManaged)
        {
          SetStringValue(nameof(Field), value);
        }
        else
        {
          this.field = value;
          RaisePropertyChanged(nameof(Field));
        }
      }
    }

    /// <summary>
    /// Gets or sets the sort direction.
    /// SortDirections: Ascending (0), Descending (1).
    /// </summary>
    [Preserve, WovenProperty]
    public int SortDirection
    {
      get
      {
        if (IsManaged)
        {
          // Stored as a plain integer; 0 is Ascending and 1 is Descending.
          return GetRealmIntegerValue<int>(nameof(SortDirection));
        }
        else
        {
          return sortDirection;
        }
      }

      // ReSharper disable once ValueParameterNotUsed
      set
      {
        if (IsManaged)
        {
          SetRealmIntegerValue<int>(nameof(SortDirection), value);
        }
        else
        {
          sortDirection = value;
          RaisePropertyChanged(nameof(SortDirection));
        }
      }
    }
    #endregion
  }
}
