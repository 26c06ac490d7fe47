/*
 * Turns QR code text into connection data for a server, either by organization name and user name
 * or by an identity server address. The text is split on "##" into kind/value pairs mapped to
 * TraitKind entries, and ToQrCodeData takes the organization name route when both name and user
 * keys are present and the organization id route otherwise. QrCodeData.FromAll then validates the
 * values and returns null when they do not form one of the two modes, so callers get either a
 * filled object or null.
 */
using System;
using System.Collections.Generic;
using Mobile4.AccountsList;
using Mobile4.Connect;
using Mobile4.PlatformWrappers;

namespace Mobile4
{
  public class QrCodeData
  {
    public string ServerWebAddress { get; private set; }
    public string OrganizationName { get; private set; }
    public string Username { get; private set; }
    public string IdentityServerWebAddress { get; private set; }

    public enum Mode { OrganizationName, OrganizationId }
    public Mode ModeTrait { get; private set; }

    internal static QrCodeData From(string serverWebAddress, string organizationName, string username)
      => FromAll(serverWebAddress, null, organizationName, username);
    internal static QrCodeData From(string serverWebAddress, string identityServerWebAddress)
      => FromAll(serverWebAddress, identityServerWebAddress);

    /// <summary>
    /// Only the fields belonging to the chosen mode are set; the others stay null.
    /// </summary>
    private static QrCodeData FromAll(string serverWebAddress, string identityServerWebAddress = null, string organizationName = null, string username = null)
    {
      var modeTrait = ExtractModeTrait(serverWebAddress, identityServerWebAddress, organizationName, username);
      if (!modeTrait.HasValue) return null;

      var qrCodeData = new QrCodeData();

      qrCodeData.ModeTrait = modeTrait.Value;
      qrCodeData.ServerWebAddress = serverWebAddress;

      if (modeTrait is var mode)
        switch (mode)
        {
          case Mode.OrganizationName:
            qrCodeData.OrganizationName = organizationName;
            qrCodeData.Username = username;
            break;
          case Mode.OrganizationId:
            qrCodeData.IdentityServerWebAddress = identityServerWebAddress;
            break;
        }

      return qrCodeData;
    }

    private QrCodeData() {}

    /// <summary>
    /// Organization name mode needs a valid server URL and a non-empty user name; a non-empty
    /// organization name with an empty user name returns null rather than trying the identity
    /// server route. Otherwise a valid identity server URL selects organization id mode.
    /// </summary>
    private static Mode? ExtractModeTrait(string serverWebAddress, string identityServerWebAddress, string organizationName, string username)
    {
      if (!URLTools.IsValidUrl(serverWebAddress))
        return null;

      if (!string.IsNullOrEmpty(organizationName))
      {
        if (string.IsNullOrEmpty(username)) return null;
        return Mode.OrganizationName;
      }

      if (!URLTools.IsValidUrl(identityServerWebAddress))
        return null;
      else
        return Mode.OrganizationId;
    }
  }

  public static class QrCodeDataExtension
  {
    public enum TraitKind
    {
      ServerWebAddress,
      OrganizationName,
      OrganizationId,
      Username,
      IdentityServerWebAddress
    }

    private static TraitKind? ToTraitKind(this string traitKindRaw)
    {
      switch (traitKindRaw)
      {
        case "PLATFORM":
          return TraitKind.ServerWebAddress;
        case "ORGANIZATION":
          return TraitKind.OrganizationName;
        case "ORGID":
          return TraitKind.OrganizationId;
        case "USERNAME":
          return TraitKind.Username;
        case "IDSERVICE":
          return TraitKind.IdentityServerWebAddress;
        default:
          return null;
      }
    }

    /// <summary>
    /// Returns true whenever the kind is present, even if its value is empty or not a GUID; id is
    /// then set to null, so the caller can tell a present but invalid id from an absent one.
    /// </summary>
    private static bool ExtractId(this Dictionary<TraitKind, string> rawTraits, ref Guid? id, TraitKind traitKind)
    {
      if (!rawTraits.TryGetValue(traitKind, out var rawId)) return false;

      if (!string.IsNullOrEmpty(rawId) && Guid.TryParse(rawId, out var guid))
        id = guid;
      else
        id = null;

      return true;
    }

    /// <summary>
    /// A missing or invalid URL becomes null, and ExtractModeTrait later rejects it.
    /// </summary>
    private static string ExtractUrl(this Dictionary<TraitKind, string> rawTraits, TraitKind traitKind)
    {
      if (!rawTraits.TryGetValue(traitKind, out var url) || !URLTools.IsValidUrl(url))
        return null;

      return url;
    }

    public static QrCodeData ToQrCodeData(this string gluedRawTraits)
      => ToQrCodeData(gluedRawTraits.ToRawQrCodeDataTraits());

    public static QrCodeData ToQrCodeData(this Dictionary<TraitKind, string> rawTraits)
    {
      if (rawTraits is null) return null;

      var serverWebAddress = rawTraits.ExtractUrl(TraitKind.ServerWebAddress);

      // Presence of both keys picks this route even when their values are empty; FromAll then
      // rejects empty ones.
      if (rawTraits.TryGetValue(TraitKind.OrganizationName, out var organizationName) &&
          rawTraits.TryGetValue(TraitKind.Username, out var username))
        return QrCodeData.From(serverWebAddress, organizationName, username);
      Guid? id = null;
      var organizationIdIsSet = rawTraits.ExtractId(ref id, TraitKind.OrganizationId);
      // A present but unparsable organization id rejects the whole code.
      if (organizationIdIsSet && id == null) return null;
      var identityServerWebAddress = rawTraits.ExtractUrl(TraitKind.IdentityServerWebAddress);

      // With an organization id, the identity address is extended by "/" and the GUID in its
      // default hyphenated form, and that combined string must pass the URL check in FromAll.
      return QrCodeData.From(serverWebAddress, organizationIdIsSet ? $"{identityServerWebAddress}/{id}" : identityServerWebAddress);
    }

    private static Dictionary<TraitKind, string> ToRawQrCodeDataTraits(this string gluedRawTraits)
    {
      if (string.IsNullOrEmpty(gluedRawTraits)) return null;

      // Example: "##PLATFORM##p##USERNAME##u" splits into "", "PLATFORM", "p", "USERNAME", "u";
      // the first element is skipped and the remaining four form two kind/value pairs.
      var rawQrCodeDataTraits = gluedRawTraits.Split(new [] { "##" }, StringSplitOptions.None);
      var rawQrCodeDataTraitsLength = rawQrCodeDataTraits.Length;

      // Starts with an empty one.
      const int firstTraitIndex = 1;
      var traitsCount = rawQrCodeDataTraitsLength - firstTraitIndex;

      // An odd number of elements after the first means a kind without a value, so the text is
      // rejected.
      if (rawQrCodeDataTraitsLength == 0 || traitsCount % 2 != 0) return null;

      var traits = new Dictionary<TraitKind, string>(traitsCount / 2);

      for (var i = firstTraitIndex; i < rawQrCodeDataTraitsLength; i += 2)
      {
        var traitKind = rawQrCodeDataTraits[i].ToTraitKind();
        // Any unknown kind rejects the whole code; a repeated kind makes Dictionary.Add throw
        // ArgumentException.
        if (traitKind == null) return null;

        // Values are percent-decoded, so a "##" inside a value has to arrive escaped.
        traits.Add(traitKind.Value, Uri.UnescapeDataString(rawQrCodeDataTraits[i + 1]));
      }

      return traits;
    }
  }
}
