/*
 * Verifies signed JSON envelopes against compiled ECDSA P-256 keys and parses their payloads under
 * strict rules. An envelope must hold exactly kid, purpose, payload and signature. Its purpose
 * must match both the caller's expected purpose and the purpose of the key named by kid. The
 * payload is canonical base64 signed with SHA-256 and a DER signature. StrictJson rejects empty,
 * oversized, too-deep or duplicate-keyed input, reporting each failure as the same trustRefused
 * error.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace BelvoVio.Updater;

public sealed class SignedDocuments
{
   readonly Dictionary<string,UpdateTrustKey> keys;
   /// <summary>
   /// Throws on a key with trailing SPKI bytes, a curve other than P-256, or an unknown purpose. A
   /// repeated Kid throws from Dictionary.Add. The key bytes are copied into the stored record.
   /// </summary>
   public SignedDocuments(IEnumerable<UpdateTrustKey> compiledKeys)
   {
      keys=new(StringComparer.Ordinal);
      foreach(var key in compiledKeys)
      {
         using var ecdsa=ECDsa.Create();
         ecdsa.ImportSubjectPublicKeyInfo(key.SubjectPublicKeyInfo,out int read);
         if(read!=key.SubjectPublicKeyInfo.Length
         || ecdsa.ExportParameters(false).Curve.Oid.Value!="1.2.840.10045.3.1.7"
         || key.Purpose is not("device-command" or "app-inventory"))throw new ArgumentException("Invalid compiled trust key");
         keys.Add(key.Kid,key with { SubjectPublicKeyInfo=key.SubjectPublicKeyInfo.ToArray() });
      }
   }
   public JsonDocument Verify(ReadOnlyMemory<byte> bytes,string purpose,int maximumPayloadBytes)
   {
      // Base64 grows the payload by about 4/3, so twice the payload plus 1024 leaves room for the
      // other fields. A 4096-byte payload allows a 9216-byte envelope. checked makes an overflow
      // throw instead of wrapping.
      using var envelope=StrictJson.Parse(bytes,checked(maximumPayloadBytes*2+1024));
      var root=envelope.RootElement;
      StrictJson.Fields(root,"kid","purpose","payload","signature");
      // Matching the key's purpose stops an app-inventory key from signing device commands.
      if(StrictJson.String(root,"purpose")!=purpose
      || !keys.TryGetValue(StrictJson.String(root,"kid"),out var key)
      || key.Purpose!=purpose)throw new UpdateRefused("trustRefused");
      var payload=Base64(StrictJson.String(root,"payload"),maximumPayloadBytes);
      // A DER-encoded P-256 signature is at most 72 bytes, so 80 covers it.
      var signature=Base64(StrictJson.String(root,"signature"),80);
      using var verifier=ECDsa.Create();
      verifier.ImportSubjectPublicKeyInfo(key.SubjectPublicKeyInfo,out _);
      if(!verifier.VerifyData(payload,signature,HashAlgorithmName.SHA256,DSASignatureFormat.Rfc3279DerSequence))throw new UpdateRefused("trustRefused");
      // The verified payload is parsed again under the same strict rules, and the caller must
      // dispose the returned document.
      return StrictJson.Parse(payload,maximumPayloadBytes);
   }
   public static byte[] Base64(string value,int max)
   {
      byte[] bytes;try{bytes=Convert.FromBase64String(value);}catch(FormatException){throw new UpdateRefused("trustRefused");}
      // The round trip rejects any non-canonical encoding, such as added whitespace, which
      // FromBase64String would otherwise accept.
      if(bytes.Length==0 || bytes.Length>max || Convert.ToBase64String(bytes)!=value)throw new UpdateRefused("trustRefused");return bytes;
   }
}

public static class StrictJson
{
   public static JsonDocument Parse(ReadOnlyMemory<byte> bytes,int maximum)
   {
      if(bytes.Length==0 || bytes.Length>maximum)throw new UpdateRefused("trustRefused");
      JsonDocument document;
      // Nesting deeper than 8 raises JsonException, which is reported as trustRefused.
      try{document=JsonDocument.Parse(bytes,new JsonDocumentOptions{MaxDepth=8});}catch(JsonException){throw new UpdateRefused("trustRefused");}
      // Disposes the document when the duplicate check throws, so it is not leaked.
      try{CheckDuplicates(document.RootElement);return document;}catch{document.Dispose();throw;}
   }
   /// <summary>
   /// JsonDocument keeps repeated property names, so this walk rejects them at any depth.
   /// </summary>
   static void CheckDuplicates(JsonElement element)
   {
      if(element.ValueKind==JsonValueKind.Object)
      {
         HashSet<string> names=new(StringComparer.Ordinal);
         foreach(var property in element.EnumerateObject())
         {
            if(!names.Add(property.Name))throw new UpdateRefused("trustRefused");
            CheckDuplicates(property.Value);
         }
      }
      else if(element.ValueKind==JsonValueKind.Array)foreach(var item in element.EnumerateArray())CheckDuplicates(item);
   }
   public static void Fields(JsonElement element,params string[] fields)
   {
      if(element.ValueKind!=JsonValueKind.Object
      || !element.EnumerateObject().Select(p=>p.Name).ToHashSet(StringComparer.Ordinal).SetEquals(fields))throw new UpdateRefused("trustRefused");
   }
   public static string String(JsonElement element,string name)
   {
      if(element.ValueKind!=JsonValueKind.Object || !element.TryGetProperty(name,out var value) || value.ValueKind!=JsonValueKind.String)
         throw new UpdateRefused("trustRefused");
      return value.GetString()!;
   }
   public static string? NullableString(JsonElement element,string name)
   {
      // A JSON null gives null, and any other value must be a string.
      var value=element.GetProperty(name);return value.ValueKind==JsonValueKind.Null ? null : String(element,name);
   }
}

public sealed record DroppedCommand(Guid? CommandId,long? CommandSequence,string? Operation,string Reason);
public sealed record PullResult(IReadOnlyList<AuthorityReceipt> Pending,IReadOnlyList<DroppedCommand> Dropped,long NewestSequence,bool AppQuarantineChanged,bool RetirementChanged=false);
