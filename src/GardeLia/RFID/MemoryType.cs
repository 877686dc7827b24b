/*
 * Names four tag memory areas, with implicit values 0 to 3.
 */
namespace GardeLia.RFID
{
    internal enum MemoryType
    {
        Password, Epc, Tid, User
    }
}
