/*
 * Names three tag standards, with explicit codes 0 to 2.
 */
namespace MReaderLib.Services.Reader
{
    public enum TagType
    {
        ISO15693 = 0x00,
        ISO14443A = 0x01,
        UHF = 0x02
    }
}
