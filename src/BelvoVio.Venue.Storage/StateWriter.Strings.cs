namespace BelvoVio.Venue.Storage;

internal sealed partial class StateWriter {
	/// <summary>
	/// The mirror of StateCodec.Str: 0 for null, otherwise the UTF-8 byte count plus one, then the bytes.
	/// </summary>
	private void Str(string? value) {
		if (value == null) {
			w.Write7BitEncodedInt(0);
			return;
		}
		byte[] bytes = System.Text.Encoding.UTF8.GetBytes(value);
		w.Write7BitEncodedInt(bytes.Length + 1);
		w.Write(bytes);
	}
}
