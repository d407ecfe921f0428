namespace BelvoVio.LocalChannel;

public static partial class SharedValues
{
    // Base64url text, padded or not, in its canonical unpadded form. Only the URL-safe alphabet
    // is accepted; unused trailing bits are cleared by the re-encoding.
    public static bool NormalizeBase64Url(string text, out string normalized)
    {
        normalized = "";
        var body = text.TrimEnd('=');
        if (body.Length % 4 == 1 || body.Any(ch => !char.IsAsciiLetterOrDigit(ch) && ch != '-' && ch != '_'))
            return false;
        normalized = Base64Url.Encode(Convert.FromBase64String(
            body.Replace('-', '+').Replace('_', '/') + new string('=', (4 - body.Length % 4) % 4)));
        return true;
    }
}
