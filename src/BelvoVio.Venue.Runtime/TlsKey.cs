using System.Net.Security;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using BelvoVio.Server.Installation;
using BelvoVio.Venue.Storage;
using BelvoVio.Venue.Serving;
using BelvoVio.Venue.Sync;

namespace BelvoVio.Venue.Runtime;

// The private key belongs in its own class so the certificate itself is never handed around
// together with it.
internal abstract class VenueTlsKey : IDisposable
{
  const string SecurityDescriptorProperty = "Security Descr";
  const CngPropertyOptions OwnerAndDacl = (CngPropertyOptions)0x1 | (CngPropertyOptions)0x4;
  const CngPropertyOptions DaclOnly = (CngPropertyOptions)0x4;

  internal const string LocalSystem = "S-1-5-18";
  internal const string Administrators = "S-1-5-32-544";

  internal const string Namespace = "BelvoVio.";
  internal const int KeyExists = unchecked((int)0x8009000F);
  [ThreadStatic] internal static Action? FaultAfterChecksForTests;

  // BCRYPT_ECDSA_PRIVATE_P256_MAGIC.
  const uint EcdsaPrivateP256Magic = 0x32534345;
  internal const int ServiceReadRights = unchecked((int)0xA01200A9);

  /// <summary>
  /// Matches S-1-5-80 followed by exactly five decimal sub-authorities with no leading zeros, each
  /// at most ten digits. A ten-digit value can still exceed uint, so IsServiceSid parses each part
  /// as well.
  /// </summary>
  static readonly Regex ServiceSidShape = new(@"\AS-1-5-80(?:-(?:0|[1-9][0-9]{0,9})){5}\z", RegexOptions.CultureInvariant);

  internal abstract ECDsa Signer { get; }

  // Attach the retained public leaf to the key material.  A shallow transient copy must not
  // dispose the caller's handle because the non-Windows owner's Dispose also disposes the key.
  internal abstract X509Certificate2 Bind(X509Certificate2 publicLeaf);

  public abstract void Dispose();
  public override string ToString() => "[venue tls key]";

  // Windows keeps its key in Cng.  A caller that reaches here on Windows is a bug, not weaker trust.
  internal static VenueTlsKey FromPkcs8(ReadOnlySpan<byte> pkcs8)
  {
    if (OperatingSystem.IsWindows())
      throw new VenueRuntimeRefusal();

    return new Ephemeral(VenueCertificateMaterial.ImportKey(pkcs8));
  }

  internal virtual void Delete() => Dispose();

  // LocalSystem and Administrators get full access; the applied service SID may only read.
  internal static string MachineDacl(string serviceSid)
  {
    if (!IsServiceSid(serviceSid)) throw new VenueRuntimeRefusal();
    return "D:P(A;;GA;;;SY)(A;;GA;;;BA)(A;;GR;;;" + serviceSid + ")";
  }

  internal static bool ValidPrefix(string prefix)
  {
    const int maxKeyName = 128;
    // Appending one character checks the prefix by the same rules as a full name. The length test
    // leaves room for at least that one character within the 128-character limit.
    return prefix.Length < maxKeyName && ValidKeyName(prefix + "x");
  }

  internal static bool ValidKeyName(string name)
  {
    const int maxKeyName = 128;
    static bool Safe(char c) => c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9'
      or '-' or '.';
    // Names must be 13 to 128 characters, start with "BelvoVio." in any case, and use only ASCII
    // letters, digits, '-' and '.'.
    return name.Length is > 12 and <= maxKeyName
      && name.StartsWith(Namespace, StringComparison.OrdinalIgnoreCase)
      && name.All(Safe);
  }

  [SupportedOSPlatform("windows")]
  internal static VenueTlsKey OpenOrCreateWindows(string keyName, VenueTlsKeyScope scope, string? serviceSid)
  {
    RequireArguments(keyName, scope, serviceSid);
    var open = scope == VenueTlsKeyScope.Machine ? CngKeyOpenOptions.MachineKey : CngKeyOpenOptions.None;

    CngKey key;
    bool created;
    try
    {
      // Create comes first and falls back to Open only on the named-key collision. Two instances
      // racing on the same name then both end up with one key, and that key still passes Wrap's
      // checks.
      key = CngKey.Create(CngAlgorithm.ECDsaP256, keyName, Creation(scope, serviceSid));
      created = true;
    }
    // Only the named-key race belongs here.  Retrying across every CNG failure would hide a
    // policy error or a backend outage behind a second attempt and still return an opaque class.
    catch (CryptographicException e) when (e.HResult == KeyExists)
    {
      key = CngKey.Open(keyName, Provider, open);
      created = false;
    }

    return Wrap(key, scope, serviceSid, created);
  }

  // The exact documented software provider; no custom backend can substitute here.
  static CngProvider Provider => CngProvider.MicrosoftSoftwareKeyStorageProvider;

  [SupportedOSPlatform("windows")]
  static CngKeyCreationParameters Creation(
    VenueTlsKeyScope scope,
    string? serviceSid,
    byte[]? eccPrivateBlob = null)
  {
    var parameters = new CngKeyCreationParameters
    {
      Provider = Provider,
      ExportPolicy = CngExportPolicies.None,
      KeyUsage = CngKeyUsages.Signing,
      KeyCreationOptions = scope == VenueTlsKeyScope.Machine ? CngKeyCreationOptions.MachineKey : CngKeyCreationOptions.None
    };
    if (eccPrivateBlob is not null)
      parameters.Parameters.Add(new CngProperty(
        CngKeyBlobFormat.EccPrivateBlob.Format,
        eccPrivateBlob,
        CngPropertyOptions.None));
    // The descriptor is fixed at creation, so the key never exists with the provider's default
    // ACL.
    parameters.Parameters.Add(new CngProperty(SecurityDescriptorProperty, Descriptor(scope, serviceSid), DaclOnly));
    return parameters;
  }

  [SupportedOSPlatform("windows")]
  static byte[] Descriptor(VenueTlsKeyScope scope, string? serviceSid)
  {
    string dacl;
    if (scope == VenueTlsKeyScope.Machine)
      dacl = MachineDacl(serviceSid!);
    else
    {
      // A user key's DACL grants full access to the current user alone. Without a user SID there
      // is nothing to grant, so the key is refused rather than given a weaker list.
      var user = WindowsIdentity.GetCurrent().User?.Value
        ?? throw new VenueRuntimeRefusal();
      dacl = "D:P(A;;GA;;;" + user + ")";
    }

    var raw = new RawSecurityDescriptor(dacl);
    var bytes = new byte[raw.BinaryLength];
    raw.GetBinaryForm(bytes, 0);
    return bytes;
  }

  internal static void RequireArguments(string keyName, VenueTlsKeyScope scope, string? serviceSid)
  {
    if (!ValidKeyName(keyName)) throw new VenueRuntimeRefusal();
    if (scope == VenueTlsKeyScope.Machine ? !IsServiceSid(serviceSid) : serviceSid is not null)
      throw new VenueRuntimeRefusal();
  }

  internal static bool IsServiceSid(string? sid)
  {
    if (sid is null || !ServiceSidShape.IsMatch(sid)) return false;
    // Skip(4) drops "S", "1", "5" and "80", leaving the five sub-authorities. Each must fit in a
    // uint, so a ten-digit value such as 9999999999 is refused here.
    if (sid.Split('-').Skip(4).Any(part => !uint.TryParse(part, System.Globalization.NumberStyles.None,
      System.Globalization.CultureInfo.InvariantCulture, out _))) return false;

    if (OperatingSystem.IsWindows())
    {
      // The regex is only the cheap shape check.  SDDL accepts forms such as S-1-5-08-..., while
      // the Windows SID parser accepts an in-range authority value.  Require the structural form
      // used by C# to be the exact form produced by the Windows parser.
      try { if (new SecurityIdentifier(sid).Value != sid) return false; }
      catch (ArgumentException) { return false; }
    }

    return true;
  }

  // Accept only a non-exportable P-256 key with the exact expected ACL; a key created by this
  // call is deleted again when it is refused.
  [SupportedOSPlatform("windows")]
  static VenueTlsKey Wrap(CngKey key, VenueTlsKeyScope scope, string? serviceSid, bool created)
  {
    try
    {
      // Both algorithm spellings are accepted because a P-256 key may be reported as either one. A
      // 256-bit size check then stands in for the curve.
      if ((key.Algorithm != CngAlgorithm.ECDsaP256
        && !(key.Algorithm == CngAlgorithm.ECDsa && key.KeySize == 256))
        || key.ExportPolicy != CngExportPolicies.None)
        throw new VenueRuntimeRefusal();
      if (scope == VenueTlsKeyScope.Machine)
        RequireMachineAcl(key, serviceSid!);
      else
        RequireUserAcl(key);
      FaultAfterChecksForTests?.Invoke();
      var signer = new ECDsaCng(key);
      // KeySize is checked again on the signer, because the key's reported properties and the
      // signer's view could differ. A signer of any other size is disposed before the refusal.
      if (signer.KeySize != 256)
      {
        signer.Dispose();
        throw new VenueRuntimeRefusal();
      }
      return new Persisted(key, signer);
    }
    catch
    {
      // A key this call created is deleted again on refusal, so no key with an unchecked ACL stays
      // behind. A key that was only opened may belong to someone else, so it is only closed, never
      // deleted.
      if (created) DeleteOrDispose(key);
      else key.Dispose();
      throw;
    }
  }

  [SupportedOSPlatform("windows")]
  static void DeleteOrDispose(CngKey key)
  {
    // IKeyStorageProvider.DeleteKey is not guaranteed to be idempotent.  Never retry a failed
    // delete, and never mistake a double delete for proof that a key vanished.
    try { key.Delete(); }
    catch (CryptographicException) { key.Dispose(); }
  }

  // Packages the P-256 coordinates as the header-plus-three-fields ECC private blob and lets
  // CNG create the named key from it.
  [SupportedOSPlatform("windows")]
  internal static VenueTlsKey ImportWindows(
    ReadOnlySpan<byte> pkcs8,
    string keyName,
    VenueTlsKeyScope scope,
    string? serviceSid)
  {
    RequireArguments(keyName, scope, serviceSid);
    using var ephemeral = VenueCertificateMaterial.ImportKey(pkcs8);
    var p = ephemeral.ExportParameters(includePrivateParameters: true);
    // The blob holds an 8-byte header (magic, then key length) and three 32-byte fields: X at
    // offset 8, Y at 40, D at 72. That is 8 + 3 * 32 = 104 = 72 + 32 bytes.
    var blob = new byte[72 + 32];
    try
    {
      // A P-256 coordinate or scalar is exactly 32 bytes. Any other length would shift the fixed
      // offsets below, so it is refused before anything is written.
      if (p.D?.Length != 32 || p.Q.X?.Length != 32 || p.Q.Y?.Length != 32)
        throw new VenueRuntimeRefusal();
      System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(blob, EcdsaPrivateP256Magic);
      System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(blob.AsSpan(4), 32);
      p.Q.X.CopyTo(blob, 8);
      p.Q.Y.CopyTo(blob, 8 + 32);
      p.D.CopyTo(blob, 8 + 64);
      CngKey key;
      try { key = CngKey.Create(CngAlgorithm.ECDsaP256, keyName, Creation(scope, serviceSid, blob)); }
      catch (CryptographicException e) when (e.HResult == KeyExists)
      {
        // Import intentionally has Create's value semantics: it must lose any collision with a key
        // that may contain a concurrent service instance's certificate or a co-tenant's key.
        throw new VenueRuntimeRefusal();
      }
      return Wrap(key, scope, serviceSid, created: true);
    }
    finally
    {
      // The blob and D hold the private scalar in managed memory. Both are zeroed on every path,
      // including a refusal or a failed create.
      CryptographicOperations.ZeroMemory(blob);
      if (p.D is not null) CryptographicOperations.ZeroMemory(p.D);
    }
  }

  [SupportedOSPlatform("windows")]
  internal static IReadOnlyList<string> ListWindows(string prefix, VenueTlsKeyScope scope)
  {
    if (!ValidPrefix(prefix)) throw new VenueRuntimeRefusal();
    // Enumeration lists every key in the provider. Only names that carry the prefix and are
    // themselves valid key names are returned.
    return NativeKeys.Enumerate(scope == VenueTlsKeyScope.Machine)
      .Where(n => n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
        && ValidKeyName(n))
      .ToArray();
  }

  [SupportedOSPlatform("windows")]
  internal static bool DeleteWindows(string keyName, VenueTlsKeyScope scope)
  {
    if (!ValidKeyName(keyName)) throw new VenueRuntimeRefusal();
    var open = scope == VenueTlsKeyScope.Machine ? CngKeyOpenOptions.MachineKey : CngKeyOpenOptions.None;
    // A non-throwing existence probe makes deletion idempotent without retrying a provider delete.
    if (!CngKey.Exists(keyName, CngProvider.MicrosoftSoftwareKeyStorageProvider, open)) return false;

    using var key = CngKey.Open(keyName, CngProvider.MicrosoftSoftwareKeyStorageProvider, open);
    key.Delete();
    return true;
  }

  [SupportedOSPlatform("windows")]
  static (string Owner, IReadOnlyList<KeyAce> Dacl, bool Protected) ReadAcl(CngKey key)
  {
    // The owner is read together with the DACL because both exact-ACL checks depend on it.
    var raw = key.GetProperty(SecurityDescriptorProperty, OwnerAndDacl).GetValue();
    var descriptor = new RawSecurityDescriptor(raw, 0);
    return (
      descriptor.Owner?.Value,
      Aces(descriptor.DiscretionaryAcl),
      (descriptor.ControlFlags & ControlFlags.DiscretionaryAclProtected) != 0);
  }

  [SupportedOSPlatform("windows")]
  internal static (string Owner, IReadOnlyList<KeyAce> Dacl, bool Protected) ReadWindowsAcl(string keyName, VenueTlsKeyScope scope)
  {
    if (!ValidKeyName(keyName)) throw new VenueRuntimeRefusal();
    using var key = CngKey.Open(keyName, Provider,
      scope == VenueTlsKeyScope.Machine ? CngKeyOpenOptions.MachineKey : CngKeyOpenOptions.None);
    return ReadAcl(key);
  }

  // A null DACL grants every caller access.  An inherited or second ACE can grant access without
  // appearing in the exact description above.  Merely being listed is therefore not enough.
  [SupportedOSPlatform("windows")]
  static void RequireMachineAcl(CngKey key, string serviceSid)
  {
    var (owner, dacl, protectedDacl) = ReadAcl(key);
    if (RequireExactMachineAcl(owner, dacl, protectedDacl, serviceSid)) return;
    throw new VenueRuntimeRefusal();
  }

  [SupportedOSPlatform("windows")]
  static void RequireUserAcl(CngKey key)
  {
    var (owner, dacl, protectedDacl) = ReadAcl(key);
    if (RequireExactUserAcl(owner, dacl, protectedDacl,
      WindowsIdentity.GetCurrent().User?.Value)) return;
    throw new VenueRuntimeRefusal();
  }

  internal static bool RequireExactUserAcl(
    string? owner,
    IReadOnlyList<KeyAce>? dacl,
    bool protectedDacl,
    string? userSid)
  {
    // Never replace an absent/broken Windows identity with a matching null/empty value.
    if (string.IsNullOrEmpty(userSid) || dacl is null || !protectedDacl || owner is null
      || (owner != userSid && owner != LocalSystem && owner != Administrators)) return false;

    // Initial owner ordering is a platform implementation detail; authority is the one allow ACE.
    if (dacl.Count != 1) return false;
    var ace = dacl[0];
    // Authority comes from the single allow ACE. It must be explicit, carry no flags, grant some
    // rights and name the current user.
    return ace is { Allow: true, Inherited: false, Flags: 0, Mask: not 0 } && ace.Sid == userSid;
  }

  internal static bool RequireExactMachineAcl(
    string? owner,
    IReadOnlyList<KeyAce>? dacl,
    bool protectedDacl,
    string serviceSid)
  {
    if (!IsServiceSid(serviceSid) || (owner != LocalSystem && owner != Administrators)
      || dacl is null || !protectedDacl) return false;

    var seen = new HashSet<string>();
    foreach (var ace in dacl)
    {
      // Each SID may appear at most once, and only on a non-inherited allow ACE with no flags and
      // a non-zero mask. A second ACE for the same SID could add rights outside the checked mask,
      // so a duplicate refuses the whole list.
      if (!ace.Allow || ace.Inherited || ace.Flags != 0 || !seen.Add(ace.Sid) || ace.Mask == 0)
        return false;
      if (ace.Sid == serviceSid)
      {
        // The service SID may hold no rights beyond the read set.
        if ((ace.Mask & ~ServiceReadRights) != 0) return false;
        continue;
      }
      // Besides the service, only LocalSystem and Administrators may appear.
      if (ace.Sid is not (LocalSystem or Administrators)) return false;
    }
    // Three distinct SIDs must have passed the loop: LocalSystem, Administrators and the service.
    // A list missing any one of them is refused, and so is an empty list.
    return seen.Count == 3;
  }

  // A null DACL stays null.  Do not paper it over with a null -> empty coalesce.
  [SupportedOSPlatform("windows")]
  internal static IReadOnlyList<KeyAce>? Aces(RawAcl? dacl)
  {
    if (dacl is null) return null;
    // Non-common ACEs keep their inherited flag and flags but get an empty SID and deny. Both
    // exact-ACL checks then reject them, since they require allow entries.
    return dacl.Cast<System.Security.AccessControl.GenericAce>().Select(a => (object)a is CommonAce c
      ? new KeyAce(c.SecurityIdentifier.Value, c.AccessMask, c.AceQualifier == AceQualifier.AccessAllowed, c.IsInherited, (byte)c.AceFlags)
      : new KeyAce("", 0, false, a.IsInherited, (byte)a.AceFlags))
      .ToArray();
  }

  internal static string InstalledKeyName(Guid installationId, Guid serverId) =>
    $"{ChannelIdentity.Compiled.TlsKeyPrefix}{installationId:N}.{serverId:N}";

  sealed class Ephemeral(ECDsa key) : VenueTlsKey
  {
    internal override ECDsa Signer => key;

    internal override X509Certificate2 Bind(X509Certificate2 publicLeaf) =>
      publicLeaf.CopyWithPrivateKey(key);

    public override void Dispose() => key.Dispose();
  }

  // `securityDescriptorOwnerSid` and `securityDescriptorDACL` are the actual interesting ACL axes.
  // `securityDescriptorSACL` is intentionally not read or compared: auditing ownership is a
  // different policy, while availability of a named SACL varies with privileges.
  internal readonly record struct KeyAce(
    string Sid,
    int Mask,
    bool Allow,
    bool Inherited,
    int Flags);

  [SupportedOSPlatform("windows")]
  sealed class Persisted(CngKey key, ECDsaCng signer) : VenueTlsKey
  {
    internal override ECDsa Signer => signer;

    internal override X509Certificate2 Bind(X509Certificate2 publicLeaf) =>
      publicLeaf.CopyWithPrivateKey(signer);

    /// <summary>
    /// The signer is disposed before the key it was built on, in both Dispose and Delete.
    /// </summary>
    public override void Dispose() { signer.Dispose(); key.Dispose(); }

    internal override void Delete()
    {
      signer.Dispose();
      key.Delete();
    }
  }
}

// NCrypt key enumeration; no SDK native-methods package required.
[SupportedOSPlatform("windows")]
internal static class NativeKeys
{
  const string Provider = "Microsoft Software Key Storage Provider";
  const int MachineKey = 0x20;
  const int Silent = 0x40;
  const int NoMoreItems = unchecked((int)0x8009002A);

  [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
  static extern int NCryptOpenStorageProvider(
    out Microsoft.Win32.SafeHandles.SafeNCryptProviderHandle provider,
    string name,
    int flags);

  [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
  static extern int NCryptEnumKeys(
    Microsoft.Win32.SafeHandles.SafeNCryptProviderHandle provider,
    string? scope,
    out nint keyName,
    ref nint state,
    int flags);

  [DllImport("ncrypt.dll")]
  static extern int NCryptFreeBuffer(nint buffer);

  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  struct KeyName
  {
    public nint Name;
    public nint Algorithm;
    public int LegacySpec;
    public int Flags;
  }

  internal static List<string> Enumerate(bool machine)
  {
    var found = new List<string>();
    if (NCryptOpenStorageProvider(out var provider, Provider, 0) != 0)
      throw new VenueRuntimeRefusal();

    using (provider)
    {
      nint state = default;
      try
      {
        while (true)
        {
          // Silent keeps the provider from showing UI. MachineKey switches the enumeration to the
          // machine store.
          var status = NCryptEnumKeys(provider, null, out var item, ref state,
            Silent | (machine ? MachineKey : 0));
          if (status == NoMoreItems) break;
          if (status != 0) throw new VenueRuntimeRefusal();
          try
          {
            // Each item points to a provider-allocated name structure. Only its Name pointer is
            // read before the buffer is freed.
            nint namePointer = Marshal.PtrToStructure<KeyName>(item).Name;
            // An entry without a name buffer is skipped.
            string? name = namePointer == 0 ? null : Marshal.PtrToStringUni(namePointer);
            if (name is not null) found.Add(name);
          }
          finally { NCryptFreeBuffer(item); }
          // A provider that never signals the end must not loop forever.
          if (found.Count > 100_000) throw new VenueRuntimeRefusal();
        }
      }
      finally { if (state != 0) NCryptFreeBuffer(state); }
    }
    return found;
  }
}
