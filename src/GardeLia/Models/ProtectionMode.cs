/*
 * Defines three byte-coded protection actions: leave a tag as it is, set its alarm, or clear it.
 */
namespace GardeLia.Models
{
    public enum ProtectionMode : byte
    {
        DontTouch = 0x00,
        SetAlarm = 0x01,
        ResetAlarm = 0x02
    }
}
