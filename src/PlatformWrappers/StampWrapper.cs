using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DocuWare.Platform.ServerClient;
using DocuWare.Services.Http;
using Mobile4.Connect;
using Mobile4.ErrorHandling;
using Realms;

namespace Mobile4.PlatformWrappers
{
  /// <summary>
  /// A wrapper class for Stamp.
  /// </summary>
  [Preserve(true, false)]
  [Woven(typeof(RealmHelper))]
  public class StampWrapper : RealmObject, Wrappable, IDialog
  {
    /// <summary>
    /// The name of the class for caching Stamp objects.
    /// </summary>
    public static readonly String Platform_ClassName = "Stamp";

    /// <summary>
    /// Backing fields hold the values only while the object is unmanaged; once it is in a Realm the
    /// properties read and write the database instead.
    /// </summary>
    private string id;
    private string displayName;
    private string name;
    private string color;
    private bool passwordProtected;
    private IList<StampFormFieldWrapper> formFields;
    private bool closeAfterStampSet;
    private bool automaticallyOpenNextDocument;
    private bool signature;
    private bool isHidden;
    private int stampType;

    /// <summary>
    /// Initializes a new instance of the StampWrapper class.
    /// </summary>
    [Preserve]
    public StampWrapper()
    {
    }

    #region RealmHelper

    // ReSharper disable once ClassNeverInstantiated.Local
    class RealmHelper : Realms.Weaving.IRealmObjectHelper
    {
      [Preserve]
      public RealmHelper()
      {
      }

      /// <summary>
      /// Realm calls this to build an empty instance when it materializes a stored stamp.
      /// </summary>
      public RealmObject CreateInstance() => new StampWrapper();

      [Preserve]
      public void CopyToRealm(RealmObject instance, bool update, bool skipDefaults)
      {
        // ReSharper disable InconsistentNaming
        var obj = (StampWrapper)instance;

        // With skipDefaults set, a null, false or zero field is skipped so the stored value stays
        // as it is; without it every field is written, defaults included.
        if (!skipDefaults || obj.id != null)
        {
          obj.Id = obj.id;
        }

        if (!skipDefaults || obj.displayName != null)
        {
          obj.DisplayName = obj.displayName;
        }

        if (!skipDefaults || obj.name != null)
        {
          obj.Name = obj.name;
        }

        if (!skipDefaults || obj.color != null)
        {
          obj.Color = obj.color;
        }

        if (!skipDefaults || obj.passwordProtected != false)
        {
          obj.PasswordProtected = obj.passwordProtected;
        }

        if (!skipDefaults || obj.formFields != null)
        {
          // The list is taken out and the backing field cleared first, so that FormFields then
          // reads the managed Realm list rather than returning the old unmanaged one.
          var value = obj.formFields;
          obj.formFields = null;

          // When defaults are skipped the managed list keeps its existing entries and the copied
          // fields are appended to them.
          if (!skipDefaults)
          {
            obj.FormFields.Clear();
          }

          if (value != null)
          {
            for (var i = 0; i < value.Count; i++)
            {
                // Each field is added to the Realm before it goes into the list, so the list only
                // ever holds managed objects.
                obj.Realm.Add(value[i], update);
                obj.FormFields.Add(value[i]);
            }
          }
        }

        if (!skipDefaults || obj.closeAfterStampSet != false)
        {
          obj.CloseAfterStampSet = obj.closeAfterStampSet;
        }

        if (!skipDefaults || obj.automaticallyOpenNextDocument != false)
        {
          obj.AutomaticallyOpenNextDocument = obj.automaticallyOpenNextDocument;
        }

        if (!skipDefaults || obj.signature != false)
        {
          obj.Signature = obj.signature;
        }

        if (!skipDefaults || obj.isHidden != false)
        {
          obj.IsHidden = obj.isHidden;
        }

        if (!skipDefaults || obj.stampType != default(int))
        {
          obj.StampType = obj.stampType;
        }

        // ReSharper restore InconsistentNaming
      }

      [Preserve]
      public bool TryGetPrimaryKeyValue(RealmObject instance, out object value)
      {
        // Stamps have no primary key, so Realm cannot match a stored object to this one by key.
        value = null;
        return false;
      }
    }

    #endregion

    #region Properties

    #region Id

    /// <summary>
    /// Gets or sets the ID.
    /// </summary>
    [Preserve, WovenProperty]
    public string Id
    {
      get
      {
        if (IsManaged)
        {
          // Once managed the value always comes from the database, and the backing field is no
          // longer read.
          return GetStringValue(nameof(Id));
        }
        else
        {
          return id;
        }
      }

      // ReSharper disable once ValueParameterNotUsed
      set
      {
        if (IsManaged)
        {
          SetStringValue(nameof(Id), value);
        }
        else
        {
          // Only unmanaged objects raise the change event here.
          id = value;
          RaisePropertyChanged(nameof(Id));
        }
      }
    }

    #endregion Id

    #region DisplayName

    /// <summary>
    /// Gets or sets the display name of the stamp.
    /// </summary>
    [Preserve, WovenProperty]
    public string DisplayName
    {
      get
      {
        if (IsManaged)
        {
          return GetStringValue(nameof(DisplayName));
        }
        else
        {
          return displayName;
        }
      }

      // ReSharper disable once ValueParameterNotUsed
      set
      {
        if (IsManaged)
        {
          SetStringValue(nameof(DisplayName), value);
        }
        else
        {
          displayName = value;
          RaisePropertyChanged(nameof(DisplayName));
        }
      }
    }

    #endregion DisplayName

    #region IDialog

    /// <summary>
    /// Gets the fields that should be displayed in the dialog settings, e. g. form fields, stamp parameters
    /// and drop lists.
    /// </summary>
    public IList<IDialogField> Fields
    {
      // A new list is built on every read, so adding to the result does not change the stamp.
      get { return FormFields.ToList<IDialogField>(); }
    }

    /// <summary>
    /// Gets the Realm object this IDialog is.
    /// </summary>
    public RealmObject RealmObject
    {
      get { return this; }
    }

    /// <summary>
    /// Gets the type of this IDialog.
    /// </summary>
    public ExtendedDialogTypes DialogType
    {
      get { return ExtendedDialogTypes.Stamp; }
    }

    #endregion IDialog

    #region Name

    /// <summary>
    /// Gets or sets the database name.
    /// </summary>
    [Preserve, WovenProperty]
    public string Name
    {
      get
      {
        if (IsManaged)
        {
          return GetStringValue(nameof(Name));
        }
        else
        {
          return name;
        }
      }

      // ReSharper disable once ValueParameterNotUsed
      set
      {
        if (IsManaged)
        {
          SetStringValue(nameof(Name), value);
        }
        else
        {
          name = value;
          RaisePropertyChanged(nameof(Name));
        }
      }
    }

    #endregion Name

    #region Color

    /// <summary>
    /// Gets or sets the color of the stamp.
    /// </summary>
    [Preserve, WovenProperty]
    public string Color
    {
      get
      {
        if (IsManaged)
        {
          return GetStringValue(nameof(Color));
        }
        else
        {
          return color;
        }
      }

      // ReSharper disable once ValueParameterNotUsed
      set
      {
        if (IsManaged)
        {
          SetStringValue(nameof(Color), value);
        }
        else
        {
          color = value;
          RaisePropertyChanged(nameof(Color));
        }
      }
    }

    #endregion Color

    #region PasswordProtected

    /// <summary>
    /// Gets or sets whether the stamp needs authorisation before it can be set.
    /// </summary>
    [Preserve, WovenProperty]
    public bool PasswordProtected
    {
      get
      {
        if (IsManaged)
        {
          return GetBooleanValue(nameof(PasswordProtected));
        }
        else
        {
          return passwordProtected;
        }
      }
      // ReSharper disable once ValueParameterNotUsed
      set
      {
        if (IsManaged)
        {
          SetBooleanValue(nameof(PasswordProtected), value);
        }
        else
        {
          passwordProtected = value;
          RaisePropertyChanged(nameof(PasswordProtected));
        }
      }
    }

    #endregion PasswordProtected

    #region FormField

    /// <summary>
    /// Gets or sets form fields.
    /// </summary>
    [Preserve, WovenProperty]
    public IList<StampFormFieldWrapper> FormFields
    {
      get
      {
        // The list is made once and kept: the managed Realm list for a stored stamp, or an empty
        // in-memory list otherwise.
        if (formFields == null)
        {
          if (IsManaged)
          {
            formFields = GetListValue<StampFormFieldWrapper>(nameof(FormFields));
          }
          else
          {
            formFields = new List<StampFormFieldWrapper>();
          }
        }

        return formFields;
      }
    }

    #endregion FormFields

    #region CloseAfterStampSet

    /// <summary>
    /// Gets or sets whether the viewer closes after stamp set.
    /// </summary>
    [Preserve, WovenProperty]
    public bool CloseAfterStampSet
    {
      get
      {
        if (IsManaged)
        {
          return GetBooleanValue(nameof(CloseAfterStampSet));
        }
        else
        {
          return closeAfterStampSet;
        }
      }
      // ReSharper disable once ValueParameterNotUsed
      set
      {
        if (IsManaged)
        {
          SetBooleanValue(nameof(CloseAfterStampSet), value);
        }
        else
        {
          closeAfterStampSet = value;
          RaisePropertyChanged(nameof(CloseAfterStampSet));
        }
      }
    }

    #endregion CloseAfterStampSet

    #region AutomaticallyOpenNextDocument

    /// <summary>
    /// Gets or sets whether the next document in the search result set is displayed after the current one was stamped.
    /// </summary>
    [Preserve, WovenProperty]
    public bool AutomaticallyOpenNextDocument
    {
      get
      {
        if (IsManaged)
        {
          return GetBooleanValue(nameof(AutomaticallyOpenNextDocument));
        }
        else
        {
          return automaticallyOpenNextDocument;
        }
      }
      // ReSharper disable once ValueParameterNotUsed
      set
      {
        if (IsManaged)
        {
          SetBooleanValue(nameof(AutomaticallyOpenNextDocument), value);
        }
        else
        {
          automaticallyOpenNextDocument = value;
          RaisePropertyChanged(nameof(AutomaticallyOpenNextDocument));
        }
      }
    }

    #endregion AutomaticallyOpenNextDocument

    #region Signature

    /// <summary>
    /// Gets or sets whether this stamp is a signature.
    /// </summary>
    [Preserve, WovenProperty]
    public bool Signature
    {
      get
      {
        if (IsManaged)
        {
          return GetBooleanValue(nameof(Signature));
        }
        else
        {
          return signature;
        }
      }
      // ReSharper disable once ValueParameterNotUsed
      set
      {
        if (IsManaged)
        {
          SetBooleanValue(nameof(Signature), value);
        }
        else
        {
          signature = value;
          RaisePropertyChanged(nameof(Signature));
        }
      }
    }

    #endregion Signature

    #region IsHidden

    /// <summary>
    /// Gets or sets whether the stamp is visible for the user.
    /// </summary>
    [Preserve, WovenProperty]
    public bool IsHidden
    {
      get
      {
        if (IsManaged)
        {
          return GetBooleanValue(nameof(IsHidden));
        }
        else
        {
          return isHidden;
        }
      }
      // ReSharper disable once ValueParameterNotUsed
      set
      {
        if (IsManaged)
        {
          SetBooleanValue(nameof(IsHidden), value);
        }
        else
        {
          isHidden = value;
          RaisePropertyChanged(nameof(IsHidden));
        }
      }
    }

    #endregion IsHidden

    #region StampType

    /// <summary>
    /// Gets or sets the type of this instance.
    /// </summary>
    [Preserve, WovenProperty]
    public int StampType
    {
      get
      {
        if (IsManaged)
        {
          // Holds the cast value of the client StampType enum, as set in Init and Update.
          return GetRealmIntegerValue<int>(nameof(StampType));
        }
        else
        {
          return stampType;
        }
      }

      // ReSharper disable once ValueParameterNotUsed
      set
      {
        if (IsManaged)
        {
          SetRealmIntegerValue<int>(nameof(StampType), value);
        }
        else
        {
          stampType = value;
          RaisePropertyChanged(nameof(StampType));
        }
      }
    }

    #endregion

#endregion

#region Methods

    /// <summary>
    /// Retrieves the SVG for a stamp from Platform.
    /// </summary>
    /// <param name="token">Cancellation token.</param>
    /// <returns>Stamp SVG stream.</returns>
    /// <exception cref="DisconnectedException">Thrown for attempts to retrieve SVG while not connected.</exception>
    /// <exception cref="ObjectGoneException">
    /// Thrown for attempts to retrieve SVG for a stamp that no longer exists on the server.
    /// </exception>
    public async Task<Stream> GetSVGForStampAsync(CancellationToken token)
    {
      var conn = Connector.Instance;
      if (!conn.IsLoggedIn)
      {
        throw new DisconnectedException("Called StampWrapper.GetSVGForStampAsync while not logged in.");
      }

      var localId = Id;
      // The cached platform Stamp is needed to call the image relations; it can be missing, for
      // example after the cache was cleared.
      var stamp = conn.GetCachedObject(localId, StampWrapper.Platform_ClassName) as Stamp;
      if (stamp == null)
      {
        // A cache miss first reloads organization, file cabinet and stamps, and only a second miss
        // means the stamp is gone on the server.
        await RestorePlatformObjectsAsync(token);

        stamp = conn.GetCachedObject(localId, StampWrapper.Platform_ClassName) as Stamp;
        if (stamp == null)
        {
          throw new ObjectGoneException(ObjectGoneExceptionCode.Missing_Stamp, "Called StampWrapper.GetSVGForStampAsync for a stamp that was deleted on the server.");
        }
      }

      // With form fields the user's entries are posted so the image shows them; without any the
      // plain image is fetched.
      if (FormFields.Count > 0)
      {
        // The FormFields is not emty, we need to update the formfield ValueString attribute with the user input before rerequesting the svg.
        var formFieldValues = new FormFieldValues
        {
          Field = FormFields.Select(formFieldWrapper => formFieldWrapper.GetFormFieldValue()).ToList()
        };

        var deserializedResponse = await stamp.PostToAsSvgRelationForStreamAsync(token, formFieldValues);

        return deserializedResponse.Content;
      }

      // else case (FormFields.Count == 0) the formfield does not contain any user inputed infos, we just request the svg as it is.

      var deserializedResponseStream = await stamp.GetStreamFromAsSvgRelationAsync(token);

      return deserializedResponseStream.Content;
    }

    /// <summary>
    /// Updates this StampWrapper from a Platform Stamp.
    /// </summary>
    /// <exception cref="ArgumentException">Occurs when the argument is not a Stamp.</exception>
    /// <param name="platformObj">Platform Stamp.</param>
    public void Init(Object platformObj)
    {
      // Any other type throws before a field is touched, so a failed call leaves the wrapper as it
      // was.
      if (!(platformObj is Stamp))
      {
        throw new ArgumentException("Called WrappableFactory.Create<StampWrapper> with an argument that is not a Stamp.");
      }

      var pObj = platformObj as Stamp;

      this.Id = pObj.Id;
      this.DisplayName = pObj.DisplayName;
      this.Name = pObj.Name;
      this.Color = pObj.Color;

      // A missing item counts as a text stamp. An item of any other type leaves StampType
      // unchanged.
      if (pObj.Item == null || pObj.Item is TextStamp)
      {
        StampType = (int)DocuWare.Platform.ServerClient.StampType.Text;
      }
      else if (pObj.Item is BitmapStamp)
      {
        StampType = (int)DocuWare.Platform.ServerClient.StampType.Bitmap;
      }
      else if (pObj.Item is StrokeStamp)
      {
        StampType = (int)DocuWare.Platform.ServerClient.StampType.VectorString;
      }

      this.PasswordProtected = pObj.PasswordProtected;
      this.CloseAfterStampSet = pObj.CloseAfterStampSet;
      this.AutomaticallyOpenNextDocument = pObj.AutomaticallyOpenNextDocument;
      // Only the Signature kind of the signature enum maps to true; every other value gives false.
      this.Signature = (pObj.Signature == DocuWare.Platform.ServerClient.StampSignatureType.Signature);
      this.IsHidden = pObj.IsHidden;

      if (pObj.FormField != null && pObj.FormField.Count > 0)
      {
        foreach (var platformFormField in pObj.FormField)
        {
          // Form fields are appended and not merged, so Init is meant for a new wrapper; calling
          // it twice would duplicate them.
          var formField = WrappableFactory.Create<StampFormFieldWrapper>(this.Realm, platformFormField);
          this.FormFields.Add(formField);
        }

        // Each field is cached under the stamp id, an underscore and the field name, e.g.
        // "S1_Date" for stamp "S1" and field "Date".
        pObj.FormField.ForEach(field => Connector.Instance.CacheObject(field, pObj.Id + "_" + field.Name));
      }
    }

    /// <summary>
    ///  Updates this wrapper from a Platform object
    /// </summary>
    /// <param name="platformObj">The platform object with the more recent information</param>
    public void Update(Object platformObj)
    {
      if (!(platformObj is Stamp))
      {
        throw new ArgumentException("Called StampWrapper.Update with an argument that is not a Stamp.");
      }

      var pObj = platformObj as Stamp;

      this.Id = pObj.Id;
      this.DisplayName = pObj.DisplayName;
      this.Name = pObj.Name;
      this.Color = pObj.Color;

      // Same mapping as in Init, so both paths give the same type for the same stamp.
      if (pObj.Item == null || pObj.Item is TextStamp)
      {
        StampType = (int)DocuWare.Platform.ServerClient.StampType.Text;
      }
      else if (pObj.Item is BitmapStamp)
      {
        StampType = (int)DocuWare.Platform.ServerClient.StampType.Bitmap;
      }
      else if (pObj.Item is StrokeStamp)
      {
        StampType = (int)DocuWare.Platform.ServerClient.StampType.VectorString;
      }

      this.PasswordProtected = pObj.PasswordProtected;
      this.CloseAfterStampSet = pObj.CloseAfterStampSet;
      this.AutomaticallyOpenNextDocument = pObj.AutomaticallyOpenNextDocument;
      this.Signature = (pObj.Signature == DocuWare.Platform.ServerClient.StampSignatureType.Signature);
      this.IsHidden = pObj.IsHidden;

      // A missing list is replaced with an empty one so that UpdateList then removes every local
      // form field instead of failing.
      if (pObj.FormField == null)
      {
        pObj.FormField = new List<StampFormField>();
      }

      // Local and remote fields are matched by name, so two fields with the same name on the
      // server cannot be told apart.
      this.FormFields.UpdateList(
        pObj.FormField,
        remoteItem => remoteItem.Name,
        this.Realm, WrappableFactory.Create<StampFormFieldWrapper>);
    }

    /// <summary>
    /// Retrieves any Platform properties that were not available when the list of stamps was updated.
    /// </summary>
    /// <param name="token">Cancellation token.</param>
    /// <returns>Awaitable task.</returns>
    /// <exception cref="DisconnectedException">Thrown for attempts to update while not connected.</exception>
    public Task UpdatePlatformPropertiesAsync(CancellationToken token)
    {
      var conn = Connector.Instance;
      if (!conn.IsLoggedIn)
      {
        throw new DisconnectedException("Called StampWrapper.UpdatePlatformPropertiesAsync while not logged in.");
      }

      // Nothing is fetched here; the only effect is the login check, which throws while
      // disconnected.
      return Task.CompletedTask;
    }

    /// <summary>
    /// Removes this stamp.
    /// </summary>
    public void Remove()
    {
      // Remove all of the Realm FormFields
      if (this.FormFields != null && this.FormFields.Count > 0)
      {
        // A copy is taken and the list cleared before the fields are removed, so the stamp never
        // refers to deleted objects and the loop does not walk a list that is changing.
        var formFields = this.FormFields.ToList();
        this.FormFields.Clear();

        foreach (var formField in formFields)
        {
          ((Wrappable)formField).Remove();
        }
      }

      // This must come last, since the form fields are reached through this object.
      Realm.Remove(this);
    }

    internal async Task RestorePlatformObjectsAsync(CancellationToken token)
    {
      var conn = Connector.Instance;
      if (!conn.IsLoggedIn)
      {
        throw new DisconnectedException("Called StampWrapper.RestorePlatformObjectsAsync while not logged in.");
      }

      // First throws if no stored account matches the current one.
      var account = this.Realm.All<RealmAccount>().ToList().First(a => a.IsEqualToAccount(conn.CurrentAccount));
      // The lists are loaded with ToList first, so the filters run in memory rather than being
      // translated to a Realm query.
      var fileCabinetWrapper = this.Realm.All<FileCabinetWrapper>().ToList().FirstOrDefault(f => f.IsValid && f.Stamps != null && f.Stamps.Count > 0 && f.Stamps.FirstOrDefault(s => s.Equals(this)) != null);
      if (fileCabinetWrapper == null)
      {
        throw new InvalidOperationException("This stamp does not belong to any file cabinet.");
      }

      // Make sure the stamp belongs to the organization of the current account.
      var organizationWrapper = this.Realm.All<OrganizationWrapper>().ToList().FirstOrDefault(o =>
          (o.FileCabinets != null && o.FileCabinets.FirstOrDefault(f => f.IsValid && f.Equals(fileCabinetWrapper)) != null)
          || (o.Dialogs != null && o.Dialogs.FirstOrDefault(d => d.IsValid && d.FileCabinet != null && d.FileCabinet.Equals(fileCabinetWrapper)) != null));
      // A stamp reached from another organization's cabinet is refused, so server objects are
      // never loaded for a different account.
      if (organizationWrapper == null || !organizationWrapper.Equals(account.Organization))
      {
        throw new InvalidOperationException("This stamp does not belong to the organization of the currently connected account.");
      }

      // Get the platform organization for the current account.
      var organization = conn.GetCachedObject(organizationWrapper.Id, OrganizationWrapper.Platform_ClassName) as Organization;
      if (organization == null)
      {
        var organizationsResponse = await PlatformTaskQueue.Instance.QueueTaskAsync(t => conn.ServiceConnection.ServiceDescription.GetOrganizationsFromOrganizationsRelationAsync(t), token, true);
        var organizations = organizationsResponse.Content.Organization;
        // Exactly one organization per account is expected; none or several is treated as an
        // invalid server answer.
        if (organizations.Count != 1)
        {
          throw new UnexpectedPlatformResponseException("No or more than one Organisation for an account.");
        }

        organization = organizations[0];
        conn.CacheObject(organization, organization.Id);
      }

      var platformFileCabinet = conn.GetCachedObject(fileCabinetWrapper.Id, FileCabinetWrapper.Platform_ClassName) as FileCabinet;
      if (platformFileCabinet == null)
      {
        // All cabinets of the organization are cached, not only the one needed, so later lookups
        // hit the cache.
        var fileCabinetsResponse = await PlatformTaskQueue.Instance.QueueTaskAsync(t => organization.GetFileCabinetsFromFilecabinetsRelationAsync(t), token, true);
        var fileCabinets = fileCabinetsResponse.Content.FileCabinet;
        fileCabinets.ForEach(fileCabinet => conn.CacheObject(fileCabinet, fileCabinet.Id));
        // This can still be null if the cabinet no longer exists on the server; the stamp request
        // below then uses a null reference.
        platformFileCabinet = conn.GetCachedObject(fileCabinetWrapper.Id, FileCabinetWrapper.Platform_ClassName) as FileCabinet;
      }

      var stamp = conn.GetCachedObject(this.Id, StampWrapper.Platform_ClassName) as Stamp;
      if (stamp == null)
      {
        // Every stamp of the cabinet is cached with its form fields under the same keys Init uses;
        // the caller then looks this stamp up in the cache again.
        var stampsResponse = await PlatformTaskQueue.Instance.QueueTaskAsync(t => platformFileCabinet.GetStampsFromStampsRelationAsync(t), token, true);
        var stamps = stampsResponse.Content;
        foreach (var st in stamps.Stamp)
        {
            conn.CacheObject(st, st.Id);
            st.FormField?.ForEach(field => Connector.Instance.CacheObject(field, st.Id + "_" + field.Name));
        }
      }
    }
  #endregion
}
}
