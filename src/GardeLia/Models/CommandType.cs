/*
 * Lists the commands the Send endpoint accepts, as byte values; the endpoint matches them in
 * decimal form, so 0x4b is sent as "75".
 */
namespace GardeLia.Models
{
    public enum CommandType : byte
    {
        ChangeAlarmMode = 0x4b,
        ReadTagId = 0x4d,
        ReadTagData = 0x4f,
        WriteTagAlarm = 0x51,
        ResendAnswer = 0x61,
    }
}
