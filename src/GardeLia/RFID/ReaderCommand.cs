/*
 * Command codes that CmdSend casts to the code byte of each frame; the declaration order does not
 * follow the numeric values.
 */
namespace GardeLia.RFID
{
    internal enum ReaderCommand
    {
        ReadAll = 0x01,
        WriteFirst = 0x04,
        Read = 0x02,
        Write = 0x03,
        ReaderInfo = 0x21,
        WriteKillPassword = 0x1C,
        ReadReservedKillMemBlock = 0x18
    }
}
