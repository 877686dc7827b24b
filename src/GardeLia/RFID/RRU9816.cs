/*
 * Drives a serial RFID reader by building binary frames that end in a reflected CRC-16. Each frame
 * is written to the port, and the length-prefixed reply has its CRC checked before the payload is
 * copied out. Each public tag operation opens the port, learns the device address with a probe
 * frame, runs its command and closes the port again in a finally block. EAS state lives in the
 * tag's four-byte kill password block: setting it writes a constant, clearing it writes 0x01 into
 * byte 2 with an XOR checksum in byte 3, and reading it checks both.
 */
using MReaderLib.Services.Reader;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;

namespace GardeLia.RFID
{
    public class RRU9816 : IReader
    {
        /// <summary>
        /// Table-driven CRC-16 with reflected polynomial 0x8408, start value 0xFFFF and no final
        /// XOR; each instance builds its table once, in the constructor.
        /// </summary>
        public class CRC16
        {
            // полином x^16 + x^12 + x^5 + 1 
            private const UInt16 Polynomial = 0x8408;
            private readonly UInt16[] table = new ushort[256];
            public UInt16 ComputeChecksum(byte[] bytes)
            {
                UInt16 crc = 0xffff;
                for (int i = 0; i < bytes.Length; ++i)
                {
                    // Each input byte is XORed into the low byte of the running CRC to pick a
                    // table entry, and the CRC shifts right by eight, which is the LSB-first form.
                    byte index = (byte)(crc ^ bytes[i]);
                    crc = (UInt16)((crc >> 8) ^ table[index]);
                }
                return crc;
            }
            public Byte[] ComputeChecksumBytes(byte[] bytes)
            {
                UInt16 crc = ComputeChecksum(bytes);
                // BitConverter uses the machine's byte order; on little-endian hosts the low CRC
                // byte comes first, and ResultData reads it back in the same order with ToUInt16.
                return BitConverter.GetBytes(crc);
            }
            public CRC16()
            {
                UInt16 value;
                UInt16 temp;
                // Each entry is the CRC of one byte value after eight LSB-first shift-and-XOR
                // steps.
                for (UInt16 i = 0; i < table.Length; ++i)
                {
                    value = 0;
                    temp = i;
                    for (byte j = 0; j < 8; ++j)
                    {
                        if (((value ^ temp) & 0x0001) != 0) value = (UInt16)((value >> 1) ^ Polynomial);
                        else value >>= 1;
                        temp >>= 1;
                    }
                    table[i] = value;
                }
            }
        }

        private string port;
        private SerialPort serial;
        private bool _opened;
        /// <summary>
        /// Holds the last failure text from opening, closing, reading tags or the port-closed
        /// checks; GetEPCList clears it at the start of each call.
        /// </summary>
        public string LastErrText;
        /// <summary>
        /// Address byte placed after the length byte in headed frames; UpdateDeviceNo sets it from
        /// the reader's reply.
        /// </summary>
        public byte DeviceNo;
        private readonly int baudrate = 57600;
        private readonly CRC16 crcgen = new CRC16();
        public byte Offset = 0x02, DataLen = 0x06;
        /// <summary>
        /// Read and write timeout in milliseconds; a read that times out throws TimeoutException.
        /// </summary>
        int _timeout = 1000;
        public RRU9816(string comPort)
        {
            Opened = false;
            port = comPort;
            DeviceNo = 0;
        }
        #region PRIVATE

        /// <summary>
        /// Once a SerialPort exists, its real IsOpen state takes precedence over the stored flag,
        /// so the setter only matters before the first Open.
        /// </summary>
        bool Opened
        {
            get { return serial != null ? serial.IsOpen : _opened; }
            set { _opened = value; }
        }

        bool IsReaderConnected
        {
            get
            {
                // The probe opens the port, including the address handshake, and then closes it,
                // so a port that was closed stays closed.
                if (Opened) return true;
                else
                {
                    var ret = Open();
                    if (ret) Close();
                    return ret;
                }
            }
        }
        private void Logging(String message)
        {
        }
        string EncodeHex(byte[] buf, int start, int count)
        {
            var sb = new StringBuilder();
            for (int i = start; i < count + start; i++) sb.Append(buf[i].ToString("x2").ToUpper());
            return sb.ToString();
        }

        /// <summary>
        /// Builds a frame. With a header it starts with a length byte and DeviceNo; then come the
        /// command code, the arguments, and two CRC bytes over everything before them. Bytes are
        /// added as they are, ushorts through BitConverter, and strings are decoded from hex. Other
        /// argument types, such as an uncast int literal, add nothing, which is why callers cast
        /// each constant to byte.
        /// </summary>
        byte[] CmdSend(ReaderCommand cmd, bool hasHeader, params object[] vars)
        {
            var buf = new List<Byte>();
            if (hasHeader)
            {
                buf.Add(0x00);
                buf.Add(DeviceNo);
            }
            buf.Add((byte)cmd);
            foreach (var v in vars)
            {
                if (v is byte b) buf.Add(b);
                if (v is ushort sh) buf.AddRange(BitConverter.GetBytes(sh));
                if (v is string hex) buf.AddRange(StringToByteArray(hex));
            }
            // The length counts the bytes after itself, including the CRC. For ReadAll to address
            // 0xFF the frame before the CRC is 00 FF 01, so Count is 3 and the length becomes 4;
            // the finished frame is 5 bytes.
            if (hasHeader) buf[0] = (Byte)(buf.Count - 1 + 2);
            buf.AddRange(crcgen.ComputeChecksumBytes(buf.ToArray()));
            return buf.ToArray();
        }

        /// <summary>
        /// Takes a reply whose first byte is its length and checks the last two bytes against the
        /// CRC of all earlier bytes. On a match it copies everything from offset 4 into data, which
        /// must be large enough or Array.Copy throws. A mismatch leaves data untouched and returns
        /// false.
        /// </summary>
        bool ResultData(byte[] pack, ref byte[] data)
        {
            UInt16 crc = BitConverter.ToUInt16(pack, pack.Length - 2);
            var p = new byte[pack.Length - 2];
            Array.Copy(pack, p, pack.Length - 2);
            if (crc == crcgen.ComputeChecksum(p))
            {
                Array.Copy(p, 4, data, 0, p.Length - 4);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Same check as ResultData, but the copy starts at offset 3, so data[0] gets the byte that
        /// follows the first three; callers require that byte to be zero.
        /// </summary>
        bool ResultDataNoParam(byte[] pack, ref byte[] data)
        {
            UInt16 crc = BitConverter.ToUInt16(pack, pack.Length - 2);
            var p = new byte[pack.Length - 2];
            Array.Copy(pack, p, pack.Length - 2);
            if (crc == crcgen.ComputeChecksum(p))
            {
                Array.Copy(p, 3, data, 0, p.Length - 3);
                return true;
            }
            return false;
        }

        private void FlushPort()
        {
            if (!Opened) return;
            // Drops stale bytes so the next ReadByte sees this reply's length byte and not
            // leftovers.
            serial.DiscardInBuffer();
            serial.DiscardOutBuffer();
        }

        private bool UpdateDeviceNo()
        {
            if (!Opened)
            {
                LastErrText = "Port is closed";
                Logging(LastErrText);
                return false;
            }

            try
            {
                FlushPort();
                // The probe goes out with address 0xFF, and the first byte after the length in the
                // reply becomes DeviceNo for every later headed frame.
                DeviceNo = 0xFF;
                byte[] cmd = CmdSend(ReaderCommand.ReadAll, true);
                serial.Write(cmd, 0, cmd.Length);
                // The first byte read is the reply length, and the buffer holds it plus that many
                // bytes. Read is repeated because a single call may return fewer bytes than
                // requested.
                byte[] rcv = new byte[serial.ReadByte() + 1];
                rcv[0] = (byte)(rcv.Length - 1);
                var received = 0;
                while (received < rcv.Length - 1) received += serial.Read(rcv, 1 + received, rcv.Length - 1 - received);
                if (received == rcv.Length - 1)
                {
                    DeviceNo = rcv[1];
                }
                return true;
            }
            catch (Exception ex)
            {
                // A timeout or any other exception returns false, and Open then closes the port.
                Logging("UpdateDeviceNo Exception: " + ex.Message);
                return false;
            }
        }

        private bool Open()
        {
            if (Opened) return true;
            try
            {
                // The name must be one of the ports the system reports; a null or unknown name
                // fails before any SerialPort is created.
                var PortList = new List<string>(SerialPort.GetPortNames());
                if (port == null) return false;
                if (PortList.Contains(port))
                {
                    // A new SerialPort is created on every open, with the fixed baud rate and
                    // timeouts.
                    serial = new SerialPort(port, baudrate);
                    serial.ReadTimeout = _timeout;
                    serial.WriteTimeout = _timeout;
                    serial.Open();
                    var deviceNoUpdated = false;
                    if (serial.IsOpen) deviceNoUpdated = UpdateDeviceNo();
                    // If the address probe fails, the port is closed again and Open returns false.
                    if (!deviceNoUpdated) Close();
                    else Opened = serial.IsOpen;
                    return Opened;
                }
                else
                {
                    LastErrText = "Error open port (Port not found)";
                    Logging(LastErrText);
                    return false;
                }
            }
            catch (Exception ex)
            {
                LastErrText = "Error open port (" + ex.Message + ")";
                Logging(LastErrText);
                return false;
            }
        }

        private bool Close()
        {
            Logging("Close()");
            if (!Opened) return true;
            try
            {
                serial.Close();
                // Reads IsOpen back instead of assuming the close worked. On an exception the
                // state is left as it is, and the method reports success only if the port is
                // already closed.
                Opened = serial.IsOpen;
                return !Opened;
            }
            catch (Exception ex)
            {
                LastErrText = "Error close port (" + ex.Message + ")";
                Logging(LastErrText);
                return !Opened;
            }
        }
        /// <summary>
        /// Decodes pairs of hex digits. Non-hex text throws FormatException, and an odd length
        /// throws when the last pair runs past the end; "ABC", for example, fails on Substring(2,
        /// 2).
        /// </summary>
        private static Byte[] StringToByteArray(String hex)
        {
            int NumberChars = hex.Length;
            Byte[] bytes = new Byte[NumberChars / 2];
            for (int i = 0; i < NumberChars; i += 2)
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            return bytes;
        }

        /// <summary>
        /// Sends a headed WriteFirst frame with the EPC hex after fixed fields; it succeeds only if
        /// the reply's CRC checks and its first payload byte is zero.
        /// </summary>
        bool WriteEPC(string epc)
        {
            if (!Opened)
            {
                LastErrText = "Port is closed";
                Logging(LastErrText);
                return false;
            }
            FlushPort();
            var arr = CmdSend(ReaderCommand.WriteFirst, true, (byte)0x06, "00000000", epc);
            serial.Write(arr, 0, arr.Length);
            var len = (byte)serial.ReadByte();
            var rcv = new byte[len + 1];
            rcv[0] = len;
            var rc = 0;
            while (rc < len) rc += serial.Read(rcv, 1 + rc, len - rc);
            var data2 = new byte[32];
            return rc == len && ResultDataNoParam(rcv, ref data2) && data2[0] == 0;
        }

        /// <summary>
        /// Sends a fixed inventory frame and copies the verified reply payload from offset 4 into
        /// data.
        /// </summary>
        private bool GetInventory(ref byte[] data)
        {
            if (!Opened)
            {
                LastErrText = "Port is closed";
                Logging(LastErrText);
                return false;
            }
            FlushPort();
            byte[] cmd = new byte[] { 0x09, 0x00, 0x01, 0x04, 0x00, 0x00, 0x80, 0x0A, 0x22, 0xDA };
            serial.Write(cmd, 0, cmd.Length);
            byte plen = (byte)serial.ReadByte();
            byte[] pack = new byte[plen + 1];
            pack[0] = plen;
            var rlen = 0;
            while (rlen < plen) rlen += serial.Read(pack, 1 + rlen, plen - rlen);
            if (rlen == plen) return ResultData(pack, ref data);
            else return false;
        }

        /// <summary>
        /// Adds the hex ID of each tag found by GetInventory to EPCs. In the copied payload, byte 1
        /// holds the tag count and entries start at byte 2. For example, with count 2 and rcv[2] =
        /// 12, the first ID is the 24-character hex of rcv[3..14] and the next entry is read at
        /// index 16. A count of zero still returns true with no entries. A length that runs past
        /// the buffer throws and is caught, and the IDs already added are kept.
        /// </summary>
        private bool GetEPCList(List<string> EPCs)
        {
            LastErrText = "";
            if (!Opened)
            {
                LastErrText = "Port is closed";
                Logging(LastErrText);
                return false;
            }
            // Holds 255 bytes, enough for any payload, because a one-byte reply length caps the
            // reply size.
            byte[] rcv = new byte[0xFF];
            try
            {
                if (GetInventory(ref rcv))
                {
                    if (rcv[1] != 0)
                    {
                        int index = 2;
                        int epclen = 4;
                        int count = 0;
                        int total = rcv[1];
                        do
                        {
                            epclen = rcv[index];
                            EPCs.Add(EncodeHex(rcv, index + 1, epclen));//extra - epclen field
                            index += epclen + 2;//reallen = epclen + 1, +1 - next length field
                            count++;
                        } while (count < total);
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                LastErrText = "Error get tags (" + ex.Message + ")";
                Logging(LastErrText);
            }
            return false;

        }

        /// <summary>
        /// Sets EAS by writing a constant kill password through WriteKillPassword.
        /// </summary>
        private bool SetEAS(string epc)
        {
            return WriteKillPassword(epc, "00000000");
        }

        /// <summary>
        /// XORs every EPC byte with every access byte except the last one, which is where the
        /// result is stored. For EPC "0102" and access "AABB01CC": 01^02^AA^BB^01 = 0x13.
        /// </summary>
        private static Byte GetCRCValue(string sn, string access)
        {
            var arr1 = StringToByteArray(sn);
            var arr2 = StringToByteArray(access);
            byte res = 0;
            for (int i = 0; i < arr1.Length; ++i) res ^= arr1[i];
            for (int i = 0; i < arr2.Length - 1; ++i) res ^= arr2[i];
            return res;
        }

        /// <summary>
        /// Reads the current four-byte block, sets byte 2 to 0x01, fills byte 3 with the checksum,
        /// and writes the block back as the kill password; if the read fails, nothing is written.
        /// </summary>
        private bool ResetEAS(string epc)
        {
            bool res = false;
            var buff = new byte[4];
            if (ReadReservedKillMemoryBlock(epc, ref buff))
            {
                buff[2] = 0x01;
                // The checksum is computed from the hex of the modified block so that byte 2's new
                // value counts; GetCRCValue skips the old byte 3 in that string.
                string ac = BitConverter.ToString(buff).Replace("-", "");
                buff[3] = GetCRCValue(epc, ac);
                ac = BitConverter.ToString(buff).Replace("-", "");
                res = WriteKillPassword(epc, ac);
            }
            return res;
        }

        /// <summary>
        /// Reports EAS off only when byte 2 is 0x01 and byte 3 matches the checksum; otherwise eas
        /// stays true. A failed read leaves the newly allocated buffer, whose byte 2 is 0, so eas
        /// stays true; the return value reports whether the read worked.
        /// </summary>
        private bool GetEAS(string epc, out bool eas)
        {
            eas = true;
            var buff = new byte[4];
            bool res = ReadReservedKillMemoryBlock(epc, ref buff);
            string ac = BitConverter.ToString(buff).Replace("-", "");
            byte crc = GetCRCValue(epc, ac);
            bool isCRCValid = crc == buff[3];
            if (isCRCValid && buff[2] == 0x01) eas = false;
            return res;
        }

        /// <summary>
        /// Writes pass as the tag's kill password. The frame has no length or address header and
        /// carries the EPC hex and the password hex between fixed bytes. It succeeds only when the
        /// reply CRC checks and the first payload byte is zero.
        /// </summary>
        bool WriteKillPassword(string sn, string pass)
        {

            if (!Opened)
            {
                LastErrText = "Port is closed";
                return false;
            }
            FlushPort();
            var arr = CmdSend(ReaderCommand.WriteKillPassword, false, (byte)0x00, (byte)0x03, (byte)0x02, (byte)0x06, sn, (byte)0x00, (byte)0x00, pass, (byte)0x00, (byte)0x00, (byte)0x00, (byte)0x00);
            int received = 0;
            serial.Write(arr, 0, arr.Length);
            byte len = (byte)serial.ReadByte();
            byte[] buff = new byte[len + 1];
            buff[0] = len;
            while (received < len) received += serial.Read(buff, 1 + received, len - received);
            var data = new byte[32];
            return (received == len && ResultDataNoParam(buff, ref data) && data[0] == 0);
        }

        /// <summary>
        /// Reads the tag's kill password block into data through ResultData, so data receives the
        /// payload from offset 4; a CRC mismatch returns false.
        /// </summary>
        bool ReadReservedKillMemoryBlock(string sn, ref byte[] data)
        {
            if (!Opened)
            {
                LastErrText = "Port is closed";
                return false;
            }
            FlushPort();
            var arr = CmdSend(ReaderCommand.ReadReservedKillMemBlock, false, (byte)0x00, (byte)0x02, (byte)0x06, sn, (byte)0x00, (byte)0x00, (byte)0x02, (byte)0x00, (byte)0x00, (byte)0x00, (byte)0x00);
            int received = 0;
            serial.Write(arr, 0, arr.Length);
            byte len = (byte)serial.ReadByte();
            byte[] buff = new byte[len + 1];
            buff[0] = len;
            while (received < len) received += serial.Read(buff, 1 + received, len - received);
            return (received == len && ResultData(buff, ref data));
        }
        #endregion

        #region IUHF Members

        /// <summary>
        /// Opens the port, reads the tag's EAS state and closes again. A failed read or any
        /// exception reports the tag as protected. If Open fails, the read finds the port closed
        /// and fails too.
        /// </summary>
        public bool GetProtect(Uid uid)
        {
            bool eas = false;
            try
            {
                Open();
                var res = GetEAS(uid.ToString(), out eas);
                return !res || eas;
            }
            catch
            {
                return true;
            }
            finally
            {
                Close();
            }
        }

        /// <summary>
        /// Always null: this reader keeps no DmInfo.
        /// </summary>
        public DmInfo GetDm(Uid uid)
        {
            return null;
        }

        /// <summary>
        /// Returns the tags found, as Uids built from their hex IDs. A failed inventory gives the
        /// IDs gathered before the failure, and an exception gives an empty list; the port is
        /// closed in either case.
        /// </summary>
        public List<Uid> ReadAll()
        {
            var tlist = new List<string>();
            try
            {
                Open();
                GetEPCList(tlist);
                return tlist.Select(t => new Uid(t)).ToList();
            }
            catch
            {
                return new List<Uid>();
            }
            finally
            {
                Close();
            }
        }

        /// <summary>
        /// True writes the constant password through SetEAS, and false clears through ResetEAS.
        /// Exceptions give false, and the port is closed afterwards.
        /// </summary>
        public bool SetEas(Uid uid, bool isSet)
        {
            try
            {
                Open();
                if (isSet) return SetEAS(uid.ToString());
                else return ResetEAS(uid.ToString());
            }
            catch
            {
                return false;
            }
            finally
            {
                Close();
            }
        }
        #endregion

        #region IReader Members

        public void Dispose()
        {
        }

        #endregion

        #region IReader Members


        public bool IsConnected()
        {
            return IsReaderConnected;
        }

        /// <summary>
        /// Writes nothing to the reader; it succeeds only when the tag's string form equals
        /// dm.PrimaryId.
        /// </summary>
        public bool WriteDm(Uid uid, DmInfo dm)
        {
            if (uid.ToString() == dm.PrimaryId) return true;
            return false;
        }

        public bool ProtectWithValue(Uid uid, bool value)
        {
            return SetEas(uid, value);
        }

        /// <summary>
        /// Returns true without contacting the reader.
        /// </summary>
        public bool Protect(Uid uid)
        {
            return true;
        }

        public void SoundOk()
        { }

        public void SoundErr()
        {
        }

        #endregion
    }
}
