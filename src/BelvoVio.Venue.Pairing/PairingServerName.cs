/*
 * Decides whether a string is acceptable as a pairing server name. It must be 1 to 100 UTF-16
 * chars with no whitespace at either end. It must contain only well-formed surrogate pairs and no
 * control, format, separator, private-use or unassigned characters.
 */
using System.Buffers;
using System.Globalization;
using System.Text;

namespace BelvoVio.Venue.Pairing;

public static class PairingServerName
{
   public static bool Valid(string? value)
   {
      if (value is null || value.Length is < 1 or > 100 || char.IsWhiteSpace(value[0]) ||
        char.IsWhiteSpace(value[^1]))
         return false;

      for (var index = 0; index < value.Length;)
      {
         // An unpaired surrogate makes decoding fail and rejects the name. A valid pair decodes as
         // one rune with consumed equal to 2, so the index skips both chars.
         if (Rune.DecodeFromUtf16(value.AsSpan(index), out var rune, out var consumed) !=
           OperationStatus.Done)
            return false;

         var category = Rune.GetUnicodeCategory(rune);
         if (category is UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator or
           UnicodeCategory.Control or UnicodeCategory.Format or
           UnicodeCategory.Surrogate or UnicodeCategory.PrivateUse or UnicodeCategory.OtherNotAssigned)
            return false;

         index += consumed;
      }

      return true;
   }
}
