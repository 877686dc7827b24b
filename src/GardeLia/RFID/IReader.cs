/*
 * Defines the reader operations the application uses. A simulated reader and the serial RRU9816
 * driver implement it. Tag operations take a Uid and report success as a bool, and the interface
 * extends IDisposable.
 */
using MReaderLib.Services.Reader;

namespace GardeLia.RFID
{
    public interface IReader : IDisposable
    {
        bool IsConnected();

        bool Protect(Uid uid);
        bool ProtectWithValue(Uid uid, bool value);

        void SoundOk();
        void SoundErr();

        bool GetProtect(Uid uid);
        DmInfo GetDm(Uid uid);
        bool WriteDm(Uid uid, DmInfo dm);
        List<Uid> ReadAll();
        bool SetEas(Uid uid, bool isSet);
    }
}
