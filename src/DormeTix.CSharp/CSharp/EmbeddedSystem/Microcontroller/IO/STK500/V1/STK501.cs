/*
 * Programs an AVR chip's flash over a serial port with the STK500 version 1 protocol. Every
 * command goes through Send. Send adds the end marker, then expects the in-sync byte, the answer
 * bytes and the OK byte; it returns null on any mismatch, timeout or I/O error. Open must come
 * first, since every other call uses the port it creates. Each public device method sends one
 * command and returns false when that exchange fails. ProgramDevice and VerifyProgram instead send
 * one address command and one page command per flash page. The IMCU supplies the signature and
 * flash geometry.
 */
using System;
using System.IO.Ports;
using System.Linq;
using DormeTix.CSharp.EmbeddedSystem.Microcontroller.Unit;
using IntelHexFormatReader.Model;

namespace DormeTix.CSharp.EmbeddedSystem.Microcontroller.IO.STK500.V1 {

    public class STK501 {
        private const byte STK_OK = 0x10;
        private const byte STK_INSYNC = 0x14;
        private const byte CRC_EOP = 0x20;
        private const byte STK_GET_SYNC = 0x30;
        private const byte STK_SET_DEVICE = 0x42;
        private const byte STK_ENTER_PROGMODE = 0x50;
        private const byte STK_LEAVE_PROGMODE = 0x51;
        private const byte STK_LOAD_ADDRESS = 0x55;
        private const byte STK_PROG_PAGE = 0x64;
        private const byte STK_READ_PAGE = 0x74;
        private const byte STK_READ_SIGN = 0x75;
        private const byte MEMORY_FLASH = (byte)'F';

        private readonly IMCU _mcu;
        private SerialPort _port = null;
        /// <summary>
        /// Keeps two threads from closing the port at the same time.
        /// </summary>
        private readonly object _closeLock = new object();

        public STK501 (IMCU mcu) {
            _mcu = mcu;
        } // func

        #region Port

        /// <summary>
        /// Runs 8N1 with 1000 ms timeouts, so a silent device makes Send fail after about a second
        /// instead of hanging.
        /// </summary>
        public void Open (string portName, int baudrate) {
            _port = new SerialPort(portName, baudrate, Parity.None, 8, StopBits.One) {
                DtrEnable = true,
                RtsEnable = true,
                ReadTimeout = 1000,
                WriteTimeout = 1000
            };
            _port.Open();
        } // func

        public void Close () {
            lock (_closeLock) {
                _port?.Close();
            } // lock
        } // func

        /// <summary>
        /// answerLength counts the data bytes between the in-sync and OK bytes; an empty array
        /// means success with no data, null means failure.
        /// </summary>
        private byte[] Send (int answerLength, params byte[] command) {
            try {
                var bytes = command.Append(CRC_EOP).ToArray();
                _port.Write(bytes, 0, bytes.Length);
                if (_port.ReadByte() != STK_INSYNC) return null;
                var answer = new byte[answerLength];
                for (int i = 0; i < answerLength; i++) answer[i] = (byte)_port.ReadByte();
                return _port.ReadByte() == STK_OK ? answer : null;
            } catch (Exception) {
                return null;
            } // try catch
        } // func

        #endregion

        #region Device

        /// <summary>
        /// Up to five tries. Stale input is cleared before each one so old bytes are not taken as
        /// the reply. A port that was never opened or is closed gives false at once.
        /// </summary>
        public bool EstablishSync () {
            for (int i = 0; i < 5; i++) {
                try {
                    _port.DiscardInBuffer();
                } catch (Exception) {
                    return false;
                } // try catch
                if (Send(0, STK_GET_SYNC) != null) return true;
            } // for
            return false;
        } // func

        public bool CheckDeviceSignature () {
            var signature = Send(3, STK_READ_SIGN);
            // SequenceEqual also checks length, so all three bytes must match IMCU.Signature in
            // order.
            return signature != null && signature.SequenceEqual(_mcu.Signature);
        } // func

        /// <summary>
        /// Sizes go high byte first: a 128-byte page gives 0x00 0x80, and 32768 bytes of flash give
        /// 0x00 0x00 0x80 0x00.
        /// </summary>
        public bool InitializeDevice () {
            int pageSize = _mcu.Flash.PageSize;
            int flashSize = _mcu.Flash.Size;
            // device code, revision, prog type, par mode, polling, self timed, lock bytes, fuse bytes, poll values,
            // page size, EEPROM size, flash size (high byte first)
            return Send(0, STK_SET_DEVICE, 0x86, 0x00, 0x00, 0x01, 0x01, 0x01, 0x01, 0x03, 0xFF, 0xFF, 0xFF, 0xFF,
                (byte)(pageSize >> 8), (byte)pageSize, 0x04, 0x00,
                (byte)(flashSize >> 24), (byte)(flashSize >> 16), (byte)(flashSize >> 8), (byte)flashSize) != null;
        } // func

        public bool EnableProgrammingMode () {
            return Send(0, STK_ENTER_PROGMODE) != null;
        } // func

        public bool LeaveProgrammingMode () {
            return Send(0, STK_LEAVE_PROGMODE) != null;
        } // func

        #endregion

        #region Program

        /// <summary>
        /// Writes pages from address 0 up to HighestModifiedOffset; the last page may be short.
        /// With offset 299 and 128-byte pages, size is 300 and pages start at 0, 128 and 256. The
        /// last page holds 44 cells, and progress reports 128/300, 256/300, then 1. An empty block
        /// (offset -1) writes nothing and returns true.
        /// </summary>
        public bool ProgramDevice (MemoryBlock block, bool useNullCheck, IProgress<double> progress) {
            int pageSize = _mcu.Flash.PageSize;
            int size = block.HighestModifiedOffset + 1;
            for (int address = 0; address < size; address += pageSize) {
                var cells = block.Cells.Skip(address).Take(pageSize).ToArray();
                // A page with no modified cell gets no address, no write and no progress report.
                if (useNullCheck && !cells.Any(cell => cell.Modified)) continue;
                if (!LoadAddress(address)) return false;

                // Page length high byte first, then F for flash, then the cell values.
                var command = new byte[] { STK_PROG_PAGE, (byte)(cells.Length >> 8), (byte)cells.Length, MEMORY_FLASH };
                if (Send(0, command.Concat(cells.Select(cell => cell.Value)).ToArray()) == null) return false;
                progress?.Report((double)Math.Min(address + pageSize, size) / size);
            } // for
            return true;
        } // func

        /// <summary>
        /// Compares every cell of every page, modified or not, and never skips a page.
        /// </summary>
        public bool VerifyProgram (MemoryBlock block, IProgress<double> progress) {
            int pageSize = _mcu.Flash.PageSize;
            int size = block.HighestModifiedOffset + 1;
            for (int address = 0; address < size; address += pageSize) {
                var values = block.Cells.Skip(address).Take(pageSize).Select(cell => cell.Value).ToArray();
                if (!LoadAddress(address)) return false;

                var page = Send(values.Length, STK_READ_PAGE, (byte)(values.Length >> 8), (byte)values.Length, MEMORY_FLASH);
                if (page == null || !page.SequenceEqual(values)) return false;
                progress?.Report((double)Math.Min(address + pageSize, size) / size);
            } // for
            return true;
        } // func

        private bool LoadAddress (int address) {
            // The device takes a word address, low byte first: byte address 256 becomes word 128,
            // sent as 0x80 0x00. Only 16 bits are sent.
            int wordAddress = address / 2;
            return Send(0, STK_LOAD_ADDRESS, (byte)wordAddress, (byte)(wordAddress >> 8)) != null;
        } // func

        #endregion
    } // class
    
} // namespace
