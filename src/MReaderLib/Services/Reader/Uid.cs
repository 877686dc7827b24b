/*
 * Wraps a tag's raw UID bytes and its tag type, offering hex and reversed-byte views of them.
 */
namespace MReaderLib.Services.Reader;

public class Uid
{
    private readonly byte[] bytes;
    private readonly TagType tagType;

    public Uid(byte[] bytes, TagType tagType)
    {
        this.bytes = bytes;
        this.tagType = tagType;
    }

    public Uid(string uhfTag)
    {
        this.bytes = StringToByteArray(uhfTag);
        // The type is inferred from the hex length: 24 or more characters is UHF, exactly 16 is
        // ISO15693, and anything else is ISO14443A.
        this.tagType = uhfTag.Length >= 24 ? TagType.UHF : uhfTag.Length == 16 ? TagType.ISO15693 : TagType.ISO14443A;
    }

    public byte[] AsBytes() => this.bytes;

    public TagType TagType => this.tagType;

    public byte[] AsReverseBytes() => Enumerable.Reverse(this.bytes).ToArray();

    public string AsHex() => BitConverter.ToString(this.bytes).Replace("-", "");

    public override string ToString() => this.AsHex();

    /// <summary>
    /// Converts each pair of hex characters into one byte, so the input is expected to have an even
    /// length.
    /// </summary>
    public byte[] StringToByteArray(string hex) => Enumerable.Range(0, hex.Length).Where(x => x % 2 == 0).Select(x => Convert.ToByte(hex.Substring(x, 2), 16)).ToArray();
}
