/*
 * Declares an NDEF message contract with serializable records, plus the record kinds.
 */
namespace MelviTec.Core.Ndef;

public interface INdefMessage {
  public List<NdefRecord> Records { get; set; }
  public byte[] ToByteArray();
}

public enum NdefRecordType
{
  Text, Uri, SmartPoster, Unknown
}
