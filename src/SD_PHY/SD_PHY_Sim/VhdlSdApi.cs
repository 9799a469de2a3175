/*
 * Drives an SD card PHY in an FPGA through a fixed set of numbered registers: it sends commands
 * and reads their responses, runs block writes, reads and compares against expected data, and
 * moves single pages through the FPGA FIFOs. Almost every operation goes through the shared
 * data-control register: ResetCommandInterface clears state, then bus width and DDR fields are
 * set, then a start bit is pulsed, then a status bit is polled until the hardware clears it. One
 * Stopwatch is shared by all polling loops, so calls must not overlap. BeginVerifyData and the
 * FIFO methods store slice values that EndVerifyData later uses to compute a failing address.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Diagnostics;
using ViperExceptions;
using AlbeRo.Viper.DriverInterface.Driver;
using AlbeRo.Viper.Fpga;
using AlgoFoundation;

namespace SdPhy
{
    /// <summary>
    /// Implements ISdApi on top of register handles fetched from the DUT hardware. Pin and power
    /// calls are passed on to the hardware control object for this DUT.
    /// </summary>
    public class VhdlSdApi: ISdApi

    {
        /// <summary>
        /// Register handles are bound once in the constructor by register index; the index of each
        /// one is printed by DumpFpgaRegister.
        /// </summary>
        IRegister _cmdReg;
        IRegister _argReg;
        IRegister _cmdStatusReg;
        IRegister _respReg;
        IRegister _respReg2;
        IRegister _respReg3;
        IRegister _respReg4;
        IRegister _clockReg;
        IRegister _errorReg;
        /// <summary>
        /// The data-control register is read and written bit-field by bit-field. The bits used here
        /// include the start bits 0 and 1, the FIFO reset at 10, the timeout enable at 11, the CRC
        /// load strobe at 12, the CRC mode at 13, FIFO mode at 6, DDR at 7, simulated data at 8,
        /// the direction at 9, and the bus width at 16.
        /// </summary>
        IRegister _dataReg;
        IRegister _numPagesReg;
        IRegister _verifyExpectedReg;
        IRegister _verifyActualReg;
        IRegister _verifyErrorWordCountReg;
        IRegister _delayReg;
        IRegister _writeFifo;
        IRegister _readFifo;
        IRegister _transferSize;
        IRegister _fifoStatusReg;
        IRegister _timeoutReg;
        IRegister _crcLoadValueReg;
        IRegister _crcResultReg;
        IRegister _manualCtrlReg;
        IRegister _manualValueReg;

        IDutData _dutData;
        IHardwareControl _control;
        IDut _dut;

        /// <summary>
        /// Cached copy of the last value written to the clock register; every "slower than Mhz8"
        /// delay check reads this instead of the hardware.
        /// </summary>
        SdClock _clock;
        /// <summary>
        /// Shared by SendCommand, WaitForCardNotBusy and every End* poll; any Restart call resets
        /// the time of whichever wait is in progress.
        /// </summary>
        private readonly Stopwatch _timer;
        /// <summary>
        /// Slice size and slice index captured by BeginVerifyData or the FIFO methods, so that
        /// EndVerifyData can turn a word count into a byte address.
        /// </summary>
        private long _sliceByteSize;
        private long _currentSliceOffset;

        public SdDataWidth DataWidth
        { get; set; }

        public SdDataMode DataMode
        { get; set; }


        /// <summary>
        /// Registers 11, 15 and 20 to 23 are not bound. The setup calls at the end run in order:
        /// clock off, interface reset, 4096-byte transfer size, and the default write timeout.
        /// </summary>
        public VhdlSdApi(IHardware dutHardware, IHardwareControl control, IDut dut, IDutData data)
        {
            _cmdReg = dutHardware.GetRegister(0);
            _argReg = dutHardware.GetRegister(1);
            _cmdStatusReg = dutHardware.GetRegister(2);
            _respReg = dutHardware.GetRegister(3);
            _clockReg = dutHardware.GetRegister(4);
            _errorReg = dutHardware.GetRegister(5);
            _dataReg = dutHardware.GetRegister(6);
            _numPagesReg = dutHardware.GetRegister(7);
            _respReg2 = dutHardware.GetRegister(8);
            _respReg3 = dutHardware.GetRegister(9);
            _respReg4 = dutHardware.GetRegister(10);

            _verifyExpectedReg = dutHardware.GetRegister(12);
            _verifyActualReg = dutHardware.GetRegister(13);
            _verifyErrorWordCountReg = dutHardware.GetRegister(14);

            _manualCtrlReg = dutHardware.GetRegister(16);
            _manualValueReg = dutHardware.GetRegister(17);

            _crcLoadValueReg = dutHardware.GetRegister(18);
            _crcResultReg = dutHardware.GetRegister(19);

            _delayReg = dutHardware.GetRegister(24);
            _writeFifo = dutHardware.GetRegister(25);
            _readFifo = dutHardware.GetRegister(26);
            _transferSize = dutHardware.GetRegister(27);
            _fifoStatusReg = dutHardware.GetRegister(28);
            _timeoutReg = dutHardware.GetRegister(29);
            _dutData = data;
            _dut = dut;
            _control = control;

            // The default width and mode are only stored; they reach the hardware on the next
            // Begin*, ReadPageWithFifo or WriteDataFifo call.
            DataWidth = SdDataWidth.Bit4;
            DataMode = SdDataMode.Sdr;
            ClockSpeed = SdClock.Off;
            ResetCommandInterface();
            SetTransferSize(4096);
            SetWriteTimeOut();
            _timer = new Stopwatch();
        }
        /// <summary>
        /// Scales the timeout by 100 before writing it; with the default of 2000 the register gets
        /// 200000. It then sets the enable bit, so a later call changes only the count.
        /// </summary>
        public void SetWriteTimeOut(long timeout= 2000, string infoText = "Reset WriteTimeOut")
        {
            _timeoutReg.Write((uint)(timeout * 100));      // CLK_200MHz
            _dataReg.WriteBitMask(1, 11, 1);      // Set TimeoutEnable
        }
        public void SetTransferSize(uint transferSize)
        {
            _transferSize.Write(transferSize);
        }
        /// <summary>
        /// Writes the low 31 bits of tap into the delay register and always reports success.
        /// </summary>
        public bool SetTuningValue(uint tap)
        {
            _delayReg.WriteBitMask(tap, 0, 31);
            return true;
        }
        public uint GetTuningValues()
        {
            return _delayReg.Read();
        }
        /// <summary>
        /// Read CRC Result register
        /// </summary>
        /// <returns></returns>
        public long GetCrcResultRegisterValue()
        {
            return _crcResultReg.Read();
        }

        /// <summary>
        /// Write CRC Load Value Register, Load Value into CRC, return control register
        /// </summary>
        /// <param name="value"></param>
        /// <param name="mode"></param>
        /// <returns></returns>
        public uint SetCrcLoadValue(uint value, DutCrcMode mode)
        {
            _crcLoadValueReg.Write(value);
            _dataReg.WriteBitMask(1, 12, 1);
            _dataReg.WriteBitMask(0, 12, 1);

            switch (mode)
            {
                case DutCrcMode.DisableSocketCrcEngine:
                    _dataReg.WriteBitMask(0, 13, 3);
                    break;
                case DutCrcMode.CrcOnRead:
                    _dataReg.WriteBitMask(2, 13, 3);
                    break;
                case DutCrcMode.CrcOnWrite:
                    _dataReg.WriteBitMask(1, 13, 3);
                    break;
                case DutCrcMode.CrcOnReadBufferMode:
                    _dataReg.WriteBitMask(6, 13, 3);
                    break;
                case DutCrcMode.CrcOnWriteBufferMode:
                    _dataReg.WriteBitMask(5, 13, 3);
                    break;
            }
            return _dataReg.Read();
        }

        /// <summary>
        /// Get Phy Errors
        /// </summary>
        /// <returns></returns>
        public uint GetErrors()
        {
            return _errorReg.Read();
        }

        public void ResetPin(bool value)
        {
            // Looks the pin up by its fixed name; if no resource has that name, the lookup result
            // has SetPin called on it anyway.
            _control.PinResources.Find(x => x.PinName == "EX5").SetPin(_dut, _control, value);
        }

        /// <summary>
        /// Unlike SetPin, this also switches the pin direction before driving it, and it logs every
        /// write.
        /// </summary>
        public void SetDebugPin(string pin, bool value)
        {
            IPinResource findPin = _control.PinResources.Find(x => x.PinName == pin);
            if (findPin != null)
            {
                Console.WriteLine("Write to Pin {0} - Value: {1}", pin, value);
                findPin.SetPinDirection(_dut, _control, true);
                findPin.SetPin(_dut, _control, value);
            }
            else
            {
                Console.WriteLine("Debug Pin {0}  NOT FOUND !!! ", pin);
            }
        }

        public void SetPin(string pinName, bool pinValue)
        {
            IPinResource findPin = _control.PinResources.Find(x => x.PinName == pinName);
            if (findPin != null)
            {
                findPin.SetPin(_dut, _control, pinValue);
            }
            else { Console.WriteLine("DUT{0} - Pin does not exist - Value:{1} can not be set.", _dut.Id, pinValue); }
        }

        /// <summary>
        /// Returns false both for a low pin and for a pin name that is not found, so callers cannot
        /// tell the two apart from the return value.
        /// </summary>
        public bool ReadPin(string pinName)
        {
            bool val = false;
            IPinResource findPin = _control.PinResources.Find(x => x.PinName == pinName);
            if (findPin != null)
            {
                   val = findPin.ReadPin(_dut, _control);
            }
            else { Console.WriteLine("DUT{0} - Pin does not exist - Cannot be read.", _dut.Id); }
            return val;
        }

        /// <summary>
        /// The low level is written before manual control is switched on, so once software takes
        /// the clock output it is already held low.
        /// </summary>
        public void StopClock()
        {
            _manualValueReg.WriteBitMask(0, 17, 1);      // clkout - should be low during high time
            _manualCtrlReg.WriteBitMask(1, 17, 1);      // clkout manual control on
        }

        /// <summary>
        /// Gives four high-then-low edges on the manually held clock. It leaves the line high and
        /// then hands the clock back to the hardware.
        /// </summary>
        public void StartClock()
        {
            for (int i = 0; i < 4; i++)
            {
                _manualValueReg.WriteBitMask(1, 17, 1);      // clkout - should be high during low time
                _manualValueReg.WriteBitMask(0, 17, 1);      // clkout - low
            }

            _manualValueReg.WriteBitMask(1, 17, 1);      // clkout - should be high when done
            _manualCtrlReg.WriteBitMask(0, 17, 1);      // clkout manual control off
        }

        /// <summary>
        /// Sets the status bit high, sets up to trigger the command, triggers (when?)
        /// resets respond valid, and return status
        /// </summary>
        /// <param name="command"></param>
        /// <param name="expectedResponse"></param>
        /// <param name="allowTimeout"></param>
        /// <returns></returns>
        public SdResponse SendCommand(byte command, SdResponseType expectedResponse, bool allowTimeout = false)
        {
            // Short form for commands that carry no argument; the argument register is written
            // with zero.
            return SendCommand(command, 0, expectedResponse, allowTimeout);
        }
        /// <summary>
        /// Sets the status bit high, sets up to trigger the command, triggers (when?)
        /// resets respond valid, and return status
        /// </summary>
        /// <param name="command"></param>
        /// <param name="argument"></param>
        /// <param name="expectedResponse"></param>
        /// <param name="allowTimeout"></param>
        /// <returns></returns>
        public SdResponse SendCommand(byte command, uint argument, SdResponseType expectedResponse, bool allowTimeout = false)
        {
            int timer = 1000;
            SetCommandArgument(argument);
            // Response types other than NoResponse, Response2 and Response1B fall through to type
            // 1.
            byte responseType = 1;

            if (expectedResponse == SdResponseType.NoResponse)
            {
                responseType = 0;
            }
            else if (expectedResponse == SdResponseType.Response2)
            {
                responseType = 2;
            }
            else if (expectedResponse == SdResponseType.Response1B)
            {
                responseType = 3;
                timer = 1000;
            }

            SetCommandAndResponse(responseType, command);

            // Below the Mhz8 setting, the command gets a millisecond before the busy bits are
            // first polled.
            if (_clock < SdClock.Mhz8)
            {
                Thread.Sleep(1);
            }


            // Prepare the response for timeouts, etc.
            SdResponse response = new SdResponse();
            response.Status = SdResponseStatus.Success;

            _timer.Restart();
            while (FpgaIsBusy())
            {
                if (_timer.ElapsedMilliseconds > timer)
                {
                    if (allowTimeout)
                    {
                        break;
                    }

                    throw new ViperException(ErrorCodes.IncorrectSetup, string.Format("DUT{0}: Command Timeout, CMD:0x{1:X2}", _dut.Id, command));
                }
                else
                {
                    Thread.Sleep(1);
                }
            }
            _timer.Stop();

            // No-response commands return null rather than a response object, so callers must
            // check for null before reading Status.
            if (expectedResponse == SdResponseType.NoResponse)
            {
                return null;
            }

            response.ResponseType = expectedResponse;
            // Read after Stop, so this is the time spent waiting for the busy bits, which is at
            // most about the timeout plus one sleep.
            response.ResponseTimeMs = _timer.ElapsedMilliseconds;
            response.Status = GetResponseStatus();
            response.ResponseData = GetResponseData(responseType);
            return response;
        }

        /// <summary>
        /// Throws a plain Exception whose text names the expected response type whenever the status
        /// is anything but Success.
        /// </summary>
        private void AssertNotTimedout(SdResponse response)
        {
            if (response.Status != SdResponseStatus.Success)
            {
                throw new Exception(string.Format("No response from SD Card, expected:{0}", response.ResponseType));
            }
        }


        /// <summary>
        /// The return value is inverted from the name: true means the busy bits were still set
        /// after initTimeoutMs, and false means they cleared in time.
        /// </summary>
        public bool WaitForCardNotBusy(long initTimeoutMs)
        {
            int timer = (int)initTimeoutMs;

            _timer.Restart();
            while (FpgaIsBusy())
            {
                if (_timer.ElapsedMilliseconds > timer)
                {
                    return true;
                }

                Thread.Sleep(1);
            }
            _timer.Stop();

            return false;
        }

        /// <summary>
        /// Issues reset commands and then hits start write.  StartWrite Resets all error flags
        /// re-issues soft resetfifo, sets command to write with enough delay between for soft reset to 
        /// clear fifo (5cc min) and then triggers write then resets trigger
        /// </summary>
        /// <param name="numberOfPages"></param>
        /// <param name="pageLength"></param>
        /// <returns></returns>
        public SdApiResponse BeginWriteData(long numberOfPages, long pageLength)
        {
            SdApiResponse response = new SdApiResponse();
            response.Fail = false;

            ResetCommandInterface();

            if (pageLength != 512)
            {
                response.Fail = true;
                response.ResponseString = string.Format("VhdlSdApi only supports page lengths of 512 bytes");
                return response;
            }

            _numPagesReg.Write((uint)numberOfPages);

            // The width field at bit 16 receives the plain lane count: 1, 4 or 8. Any width other
            // than Bit1 or Bit4 is sent as 8.
            if (DataWidth == SdDataWidth.Bit1)
            {
                _dataReg.WriteBitMask(1, 16, 8);    // 1b - width of data interface
            }
            else
            {
                _dataReg.WriteBitMask((uint)((DataWidth == SdDataWidth.Bit4) ? 4 : 8), 16, 8);    // 4b - width of data interface
            }

            // DDR sets bit 7; any other mode clears it.
            _dataReg.WriteBitMask((uint)((DataMode == SdDataMode.Ddr) ? 1 : 0), 7, 1);     // 1b - mode selected 

            StartWrite();
            

            if (_errorReg.ReadBitMask(16, 4) != 0)
            {
                response.Fail = true;
                response.ResponseValue = _errorReg.Read();
                response.ResponseString = string.Format("BeginWriteData poststartwrite: Error bits set in SD_PHY error reg:  0x{0:X} - {1}", _errorReg.Read(),GetCurrentPhyError(_errorReg.Read()));
            }

            return response;
        }

        /// <summary>
        /// Waits for bit 0, the write start bit, to drop. Sleep(0) only yields, so the loop spins
        /// closely for up to timeoutMs. On timeout it returns without looking at the error
        /// register.
        /// </summary>
        public SdApiResponse EndWriteData(long timeoutMs)
        {
            SdApiResponse response = new SdApiResponse();
            response.Fail = false;

            _timer.Restart();
            while (_dataReg.ReadBitMask(0, 1) != 0) // transfer done
            {
                if (_timer.ElapsedMilliseconds > timeoutMs)
                {
                    response.Fail = true;
                    response.ResponseString = string.Format("DMA write timed out");
                    return response;
                }

                Thread.Sleep(0);
            }
            // Bits 0 to 20 are tested here, while the read and verify checks test only bits 0 to
            // 18.
            if (_errorReg.ReadBitMask(0, 21) != 0)  // error check ignores the collision signal in the overall wr/rd error flag
            {
                Console.WriteLine("Time to fail: {0}", _timer.ElapsedMilliseconds);
                response.Fail = true;
                response.ResponseValue = _errorReg.Read();
                response.ResponseString = string.Format("EndWriteData: Error bits set in SD_PHY error reg:  0x{0:X} - {1}", _errorReg.Read(), GetCurrentPhyError(_errorReg.Read()));
            }

            return response;
        }

        /// <summary>
        /// sliceSizeByte and sliceoffset are stored before anything else, even when the page length
        /// is then rejected, so EndVerifyData can use them.
        /// </summary>
        public SdApiResponse BeginVerifyData(long numberOfPages, long pageLength, long sliceSizeByte,long sliceoffset)
        {
            SdApiResponse response = new SdApiResponse();
            response.Fail = false;
            _sliceByteSize = sliceSizeByte;
            _currentSliceOffset = sliceoffset;

            ResetCommandInterface();

            if (pageLength != 512)
            {
                response.Fail = true;
                response.ResponseString = string.Format("VhdlSdApi only supports page lengths of 512 bytes");
                return response;
            }

            _numPagesReg.Write((uint)numberOfPages);

            if (DataWidth == SdDataWidth.Bit1)
            {
                _dataReg.WriteBitMask(1, 16, 8);    // 1b - width of data interface
            }
            else
            {
                _dataReg.WriteBitMask((uint)((DataWidth == SdDataWidth.Bit4) ? 4 : 8), 16, 8);    // 4b - width of data interface
            }

            _dataReg.WriteBitMask((uint)((DataMode == SdDataMode.Ddr) ? 1 : 0), 7, 1);     // 1b - mode selected 

            // Differs from a read only in setting the direction bit 9 to 1; the start bit is the
            // same read start bit, 1.
            StartVerify();

            if (_errorReg.ReadBitMask(16, 4) != 0)
            {
                response.Fail = true;
                response.ResponseValue = _errorReg.Read();
                response.ResponseString = string.Format("BeginVerifyData poststartverify: Error bits set in SD_PHY error reg:  0x{0:X}", _errorReg.Read());
            }

            return response;
        }

        /// <summary>
        /// Both the error check and the verify check can fail in one call; their messages are
        /// appended one after the other in the same ResponseString.
        /// </summary>
        public SdApiResponse EndVerifyData(long timeoutMs, long mplaceholder)
        {
            SdApiResponse response = new SdApiResponse();
            response.Fail = false;

            _timer.Restart();
            while (_dataReg.ReadBitMask(1, 1) != 0) // transfer done
            {
                if (_timer.ElapsedMilliseconds > timeoutMs)
                {
                    response.Fail = true;
                    response.ResponseString = "DMA read during verify timed out";
                    return response;
                }

                Thread.Sleep(0);
            }



            response.ResponseString = "";   // Need this for multi error error condtion to work.
            // With the collision error signal in REG05 make sure it doesn't indicate read write data 
            // error below.
            if (_errorReg.ReadBitMask(0, 19) != 0)  // check for any Phy error flags
            {
                response.Fail = true;
                response.ResponseString += $"EndVerifyData: Error bits set in SD_PHY error reg:  0x{_errorReg.Read():X}\n";
            }
            // Bit 22 is the flag that GetCurrentPhyError labels 'Verify Fail'.
            if (_errorReg.ReadBitMask(22, 1) == 1)
            {
                // The word count is turned into bytes and moved by the slice start. For example, a
                // word count of 3 with a 512-byte slice at index 2 gives 3*4 + 512*2 = 1036, which
                // is shown as 0x40C.
                long address = (_verifyErrorWordCountReg.Read()* 4)+(_sliceByteSize*_currentSliceOffset);
                response.Fail = true;
                response.ResponseValue = _errorReg.Read();
                response.ResponseString += $"Verify Error @ Address: 0x{address:X} Expected: 0x{_verifyExpectedReg.Read():X} Actual: 0x{ _verifyActualReg.Read():X} ";

                
            }

            return response;
        }

        /// <summary>
        /// Throws instead of returning a failed response when the block length is not 512. It
        /// returns false whenever it returns at all, so the result carries no information.
        /// </summary>
        public bool BeginReadData(long numberOfBlocks, long blockLength)
        {
            ResetCommandInterface();

            if (blockLength != 512)
            {
                throw new ArgumentException("VhdlSdApi only supports pageLengths of 512 bytes");
            }

            _numPagesReg.Write((uint)numberOfBlocks);

            if (DataWidth == SdDataWidth.Bit1)
            {
                _dataReg.WriteBitMask(1, 16, 8);    // 1b - width of data interface
            }
            else
            {
                _dataReg.WriteBitMask((uint)((DataWidth == SdDataWidth.Bit4) ? 4 : 8), 16, 8);    // 4b - width of data interface
            }

            _dataReg.WriteBitMask((uint)((DataMode == SdDataMode.Ddr) ? 1 : 0), 7, 1);     // 1b - mode selected 

            StartRead();
            return false; // timeout
        }

        /// <summary>
        /// On timeout or on error bits 0 to 18, it fails without setting ResponseValue, unlike
        /// EndReadDataEcsd.
        /// </summary>
        public SdApiResponse EndReadData(long errorTimeoutMs)
        {
            SdApiResponse response = new SdApiResponse();
            response.Fail = false;

            _timer.Restart();
            while (_dataReg.ReadBitMask(1, 1) != 0) // transfer done
            {
                if (_timer.ElapsedMilliseconds > errorTimeoutMs)
                {
                    response.Fail = true;
                    response.ResponseString = string.Format("DMA read during read timed out");
                    return response;
                }

                Thread.Sleep(0);
            }

            if (_errorReg.ReadBitMask(0, 19) != 0)
            {
                response.Fail = true;
                response.ResponseString = string.Format("EndReadData: Error bits set in SD_PHY error reg:  0x{0:X}", _errorReg.Read());
                return response;
            }
            
            return response;
        }

        /// <summary>
        /// Starts the read, pulls numberOfBlocks*blockLength bytes through the DUT data path, then
        /// waits for the transfer to finish; 8 blocks of 512 bytes request 4096 bytes. The product
        /// is cast to int, and data must hold at least that many bytes.
        /// </summary>
        public SdApiResponse ReadData(long numberOfBlocks, long blockLength, byte[] data, long timeout)
        {
            BeginReadData(numberOfBlocks, blockLength);

            int bfrSize = (int)(numberOfBlocks * blockLength);
            _dutData.ReadFromDut(_dut.Id, data, bfrSize);

            return EndReadData(timeout);
        }

        /// <summary>
        /// Same wait as EndReadData, but it sleeps 1 ms per poll and returns the whole error
        /// register in ResponseValue on both error and success.
        /// </summary>
        public SdApiResponse EndReadDataEcsd(long errorTimeoutMs)
        {
            SdApiResponse response = new SdApiResponse();
            response.Fail = false;

            _timer.Restart();
            while (_dataReg.ReadBitMask(1, 1) != 0) // transfer done
            {
                if (_timer.ElapsedMilliseconds > errorTimeoutMs)
                {
                    response.Fail = true;
                    response.ResponseString = string.Format("DMA read during read timed out");
                    return response;
                }
                Thread.Sleep(1);
            }

            if (_errorReg.ReadBitMask(0, 19) != 0)
            {
                response.Fail = true;
                response.ResponseString = string.Format("EndReadData: Error bits set in SD_PHY error reg:  0x{0:X}", _errorReg.Read());
                response.ResponseValue = _errorReg.ReadBitMask(0, 32);
                return response;
            }
            response.ResponseValue = _errorReg.ReadBitMask(0, 32);

            return response;
        }

        public SdApiResponse ReadDataEcsd(long numberOfBlocks, long blockLength, byte[] data, long timeout)
        {
            BeginReadData(numberOfBlocks, blockLength);

            int bfrSize = (int)(numberOfBlocks * blockLength);
            _dutData.ReadFromDut(_dut.Id, data, bfrSize);

            return EndReadDataEcsd(timeout);
        }

        /// <summary>
        /// Packs the first 512 bytes into 128 little-endian words and pushes them into the write
        /// FIFO, then writes one page in FIFO mode and waits up to 2000 ms. dataBytes needs at
        /// least 512 entries. FIFO mode is switched off again after the wait, whether the write
        /// passed or failed.
        /// </summary>
        public SdApiResponse WriteDataFifo(byte[] dataBytes, bool msbFirst)
        {
             SetTransferSize(4096);     // Set transfer size to default 
            _sliceByteSize = 512L;
            _currentSliceOffset = 0;

            ResetCommandInterface();
            uint temp=0;
            uint index = 0;
            // With msbFirst the buffer is walked from the end. The first word is bytes[511] |
            // bytes[510]<<8 | bytes[509]<<16 | bytes[508]<<24. Otherwise it is bytes[0] |
            // bytes[1]<<8 | bytes[2]<<16 | bytes[3]<<24.
            while(index < 512)
            {
                if (msbFirst)
                {
                    temp = dataBytes[511-index++];
                    temp = temp + (uint)(dataBytes[511-index++] << 8);
                    temp = temp + (uint)(dataBytes[511-index++] << 16);
                    temp = temp + (uint)(dataBytes[511-index++] << 24);
                }
                else
                {
                    temp = dataBytes[index++];
                    temp = temp + (uint)(dataBytes[index++] << 8);
                    temp = temp + (uint)(dataBytes[index++] << 16);
                    temp = temp + (uint)(dataBytes[index++] << 24);

                }
                _writeFifo.Write(temp);
            }
            _numPagesReg.Write(1);

            if (DataWidth == SdDataWidth.Bit1)
            {
                _dataReg.WriteBitMask(1, 16, 8);    // 1b - width of data interface
            }
            else
            {
                _dataReg.WriteBitMask((uint)((DataWidth == SdDataWidth.Bit4) ? 4 : 8), 16, 8);    // 4b - width of data interface
            }

            _dataReg.WriteBitMask((uint)((DataMode == SdDataMode.Ddr) ? 1 : 0), 7, 1);     // 1b - mode selected 
            _dataReg.WriteBitMask(1, 6, 1);     // enable fifo mode

            StartWrite();

            SdApiResponse response = EndWriteData(2000);
            _dataReg.WriteBitMask(0, 6, 1);     // disable fifo mode

            return response;
        }

        /// <summary>
        /// Reads one 512-byte page through the read FIFO. On failure the error register is cleared
        /// and dataBytes comes back as 512 zero bytes. The response is returned either way, so
        /// callers must check Fail before using the data.
        /// </summary>
        public SdApiResponse ReadPageWithFifo(out byte[] dataBytes, bool msbFirst, bool debug)
        {
            SetTransferSize(4096);     // Set transfer size to default 
            byte[] dataArray = new byte[512];
            ResetCommandInterface();
                _sliceByteSize = 512L;
            _currentSliceOffset = 0;

            _numPagesReg.Write(1);
                
                if (DataWidth == SdDataWidth.Bit1)
                {
                    _dataReg.WriteBitMask(1, 16, 8);    // 1b - width of data interface
                }
                else
                {
                    _dataReg.WriteBitMask((uint)((DataWidth == SdDataWidth.Bit4) ? 4 : 8), 16, 8);    // 4b - width of data interface
                }

                _dataReg.WriteBitMask((uint)((DataMode == SdDataMode.Ddr) ? 1 : 0), 7, 1);     // 1b - mode selected 
                _dataReg.WriteBitMask(1, 6, 1);     // enable fifo mode

                StartRead();

            SdApiResponse response = EndReadDataEcsd(1000);
            _dataReg.WriteBitMask(0, 6, 1);     // disable fifo mode
            if (response.Fail)
            {
                if(debug) Console.WriteLine("   DUT{0} - CMD56 - Failed FIFO READ - {1}", _dut, response.ResponseString);
                _errorReg.Write(0);
            }
            else
            {
                // One word is read and dropped before the loop. The loop then reads 128 more words
                // to fill the 512 bytes.
                uint temp=_readFifo.Read();

                    uint index = 0;
                    while (index < 512)
                    {
                            temp = _readFifo.Read();
                            // Reverses the unpacking in WriteDataFifo: with msbFirst, the low byte
                            // of the first word kept goes to dataArray[511]; otherwise it goes to
                            // dataArray[0].
                            if (msbFirst)
                            {
                                dataArray[511 - index++] = (byte)(temp & 0xff);
                                dataArray[511 - index++] = (byte)((temp & 0xff00) >> 8);
                                dataArray[511 - index++] = (byte)((temp & 0xff0000) >> 16);
                                dataArray[511 - index++] = (byte)((temp & 0xff000000) >> 24);
                            }
                            else
                            {
                                dataArray[index++] = (byte)(temp & 0xff);
                                dataArray[index++] = (byte)((temp & 0xff00) >> 8);
                                dataArray[index++] = (byte)((temp & 0xff0000) >> 16);
                                dataArray[index++] = (byte)((temp & 0xff000000) >> 24);
                            }
                    }         
            }


            dataBytes = dataArray;

            return response;
        }

        /// <summary>
        /// Like ReadPageWithFifo, but for any length, and it treats a Read CRC16 Error (bit 16) as
        /// expected. A failure with that bit set still unpacks the data and does not clear the
        /// error register.
        /// </summary>
        public SdApiResponse ReadPageWithFifoNoCrc(out byte[] dataBytes, bool msbFirst, uint length)
        {
            SetTransferSize(4096);     // Set transfer size to default 
            byte[] dataArray = new byte[(int)length];
            ResetCommandInterface();
                _sliceByteSize = length;
                _currentSliceOffset = 0;
                

                _numPagesReg.Write(1);

                if (DataWidth == SdDataWidth.Bit1)
                {
                    _dataReg.WriteBitMask(1, 16, 8);    // 1b - width of data interface
                }
                else
                {
                    _dataReg.WriteBitMask((uint)((DataWidth == SdDataWidth.Bit4) ? 4 : 8), 16, 8);    // 4b - width of data interface
                }

                _dataReg.WriteBitMask((uint)((DataMode == SdDataMode.Ddr) ? 1 : 0), 7, 1);     // 1b - mode selected 
                _dataReg.WriteBitMask(1, 6, 1);     // enable fifo mode

                StartRead();

            SdApiResponse response = EndReadDataEcsd(1000);
            _dataReg.WriteBitMask(0, 6, 1);     // disable fifo mode
            if (response.Fail && ((_errorReg.Read() & 0x10000) == 0))           // Look for any error that's not 'Read CRC16 Error'. Don't log Read CRC16 Error since this is expected
            {
                Console.WriteLine("   DUT{0} - Failed FIFO READ - {1}", _dut, response.ResponseString);
                _errorReg.Write(0);
            }
            else
            {
                // As in ReadPageWithFifo, one word is dropped before the loop. The loop reads
                // ceil(length/4) words, and the index checks stop partway through the last word.
                // For example, length 6 uses two words, and only the low two bytes of the second
                // word are kept.
                uint temp = _readFifo.Read();

                uint index = 0;
                while (index < length)//read
                {
                        temp = _readFifo.Read();
                        if (msbFirst)
                        {
                            dataArray[length - 1 - index++] = (byte)(temp & 0xff);
                            if (index < length) dataArray[length - 1 - index++] = (byte)((temp & 0xff00) >> 8);
                            if (index < length) dataArray[length - 1 - index++] = (byte)((temp & 0xff0000) >> 16);
                            if (index < length) dataArray[length - 1 - index++] = (byte)((temp & 0xff000000) >> 24);

                        }
                        else
                        {
                            dataArray[index++] = (byte)(temp & 0xff);
                            if (index < length) dataArray[index++] = (byte)((temp & 0xff00) >> 8);
                            if (index < length) dataArray[index++] = (byte)((temp & 0xff0000) >> 16);
                            if (index < length) dataArray[index++] = (byte)((temp & 0xff000000) >> 24);
                        }
                    }
                }

            dataBytes = dataArray;

            return response;
        }

        #region Private API

        /// <summary>
        /// Reads and writes bit 8 of the data-control register directly; no value is cached here.
        /// </summary>
        public bool SimulateData
        {
            get
            {
                return _dataReg.ReadBitMask(8, 1) == 1;
            }

            set
            {
                uint simData = (uint)(value == true ? 1 : 0);
                _dataReg.WriteBitMask(simData, 8, 1); // Enable simulated data
            }
        }

        /// <summary>
        /// The enum value is written to the clock register as-is, and the log calls it a divider.
        /// The cached copy drives the Mhz8 delay checks across the class.
        /// </summary>
        public SdClock ClockSpeed
        { 
            get { return _clock; }
            set 
            {
                _clockReg.Write((uint)value); 
                Console.WriteLine("Set Clock Speed divider: {0} ", (uint)value);
                _clock = value;
            }
        }

        public void VccPowerUp(float vccVoltage)
        {
            _control.VccPowerUp(_dut, vccVoltage);
        }

        public void VioPowerUp(float vioVoltage)
        {
            _control.VioPowerUp(_dut, vioVoltage);
        }

        /// <summary>
        /// Unlike the other power calls, this passes only the voltage and no DUT.
        /// </summary>
        public void VioAdjOnlyPowerUp(float vioVoltage)
        {
            _control.VadjPowerUp(vioVoltage);
        }

        public void VccPowerDown()
        {
            _control.VccPowerDown(_dut);
        }

        public void VioPowerDown()
        {
            _control.VioPowerDown(_dut);
        }

        /// <summary>
        /// Use reset command register test 
        /// </summary>
        public void ResetCommandInterface()
        {
            // This 4-bit write at bit 0 also covers the two start bits, 0 and 1.
            _dataReg.WriteBitMask(4, 0, 4);     // set bus width to 4
            _dataReg.WriteBitMask(1, 10, 1);    // Reset fifo

            if (_clock < SdClock.Mhz8)
            {
                Thread.Sleep(1);
            }

            _dataReg.WriteBitMask(0, 10, 1);    // END Reset
            _dataReg.WriteBitMask(0, 2, 1);     // Reset Command Interface

            if (_clock < SdClock.Mhz8)
            {
                Thread.Sleep(1);
            }
        }

        /// <summary>
        /// Clears direction bit 9 and pulses start bit 0. At slow clocks the pulse is held 1 ms so
        /// the hardware can sample it.
        /// </summary>
        private void StartWrite()
        {
            _dataReg.WriteBitMask(0, 9, 1);     // Set write direction
            _dataReg.WriteBitMask(1, 0, 1);     // Start write
            if (_clock < SdClock.Mhz8) 
            {
                Thread.Sleep(1);
            }
            _dataReg.WriteBitMask(0, 0, 1);     // Reset write
        }

        private void StartVerify()
        {
            _dataReg.WriteBitMask(1, 9, 1);     // Set write direction
            _dataReg.WriteBitMask(1, 1, 1);     // Start read
            if (_clock < SdClock.Mhz8) 
            {
                Thread.Sleep(1);
            }
            _dataReg.WriteBitMask(0, 1, 1);     // Reset read
        }

        /// <summary>
        /// Same pulse as StartVerify on start bit 1, but with direction bit 9 cleared.
        /// </summary>
        private void StartRead()
        {
            _dataReg.WriteBitMask(0, 9, 1);     // Set write direction
            _dataReg.WriteBitMask(1, 1, 1);     // Start read
            if (_clock < SdClock.Mhz8) 
            {
                Thread.Sleep(1);
            }
            _dataReg.WriteBitMask(0, 1, 1);     // Reset read
        }

        private void SetCommandArgument(uint arg)
        {
            _argReg.Write(arg);
        }

        private void SetCommand(uint arg)
        {
            _cmdReg.Write(arg);
        }

        private void SetCommandAndResponse(byte response, byte command)
        {
            // The response type is shifted into bits 8 and up; with type 3 and command 7 the value
            // is 0x307.
            uint commandRegister = (uint)((response * 256) + command);
            SetCommand(commandRegister);
        }

        /// <summary>
        /// Treats the FPGA as busy while any of bits 0, 1, 3 or 4 (mask 0x1B) is set. Bits 0 and 1
        /// are the write and read start bits that the End* loops also poll.
        /// </summary>
        private bool FpgaIsBusy()
        {
            // bits to make up busy
            uint busy = _dataReg.Read();
            return ((busy & 0x1B) != 0);
        }

        /// <summary>
        /// Short responses take 4 bytes from the first response register, least significant byte
        /// first; 0x11223344 gives 44 33 22 11. Response2 fills 16 bytes: register 4 goes to bytes
        /// 0 to 3, register 3 to 4 to 7, register 2 to 8 to 11 and the first register to 12 to 15.
        /// This overwrites the first 4 bytes written above.
        /// </summary>
        private byte[] GetResponseData(byte responseType)
        {
            byte[] responseData;

            uint temp;

            byte responseLength = 4;

            if (responseType == 2)
            {
                responseLength = 16;
            }

            responseData = new byte[responseLength];
            temp = _respReg.Read();

            for (int i = 0; i < 4; i++)
            {
                responseData[i] = (byte)((temp >> 8 * i) & 0xFF);
            }

            if (responseType == 2)
            {
                for (int i = 0; i < 4; i++)
                {
                    responseData[12 + i] = (byte)((temp >> 8 * i) & 0xFF);
                }


                temp = _respReg2.Read();

                for (int i = 0; i < 4; i++)
                {
                    responseData[8 + i] = (byte)((temp >> 8 * i) & 0xFF);
                }


                temp = _respReg3.Read();

                for (int i = 0; i < 4; i++)
                {
                    responseData[4 + i] = (byte)((temp >> 8 * i) & 0xFF);
                }

                temp = _respReg4.Read();
                for (int i = 0; i < 4; i++)
                {
                    responseData[0 + i] = (byte)((temp >> 8 * i) & 0xFF);
                }
            }

            return responseData;
        }

        /// <summary>
        /// Only bit 0 of the status field is checked; when it is set, the result is a timeout, and
        /// otherwise it is success.
        /// </summary>
        public SdResponseStatus GetResponseStatus()
        {
            uint statusRegister = _cmdStatusReg.ReadBitMask(0, 3);

            if ((statusRegister & 0x01) != 0)
            {
                return SdResponseStatus.Timeout;
            }
            return SdResponseStatus.Success; // at the very least
        }

        /// <summary>
        /// Always starts with the same prefix and adds one quoted label, with a trailing comma, for
        /// each known bit. Bit 21 and bits below 16 have no label. For example, 0x30000 gives the
        /// prefix followed by 'Read CRC16 Error', 'Read Time Out', .
        /// </summary>
        public string GetCurrentPhyError(uint errorReg)
        {
            
            var errBit = new StringBuilder();

            errBit.Append("\'Error Bit = ");

            if ((errorReg & 0x010000) == 0x010000)
               errBit.Append("\'Read CRC16 Error\', ");

            if ((errorReg & 0x020000) == 0x020000)
                errBit.Append("\'Read Time Out\', ");

            if ((errorReg & 0x040000) == 0x040000)
                errBit.Append("\'Read Stop Bit Error\', ");

            if ((errorReg & 0x080000) == 0x080000)
                errBit.Append("\'Write Timeout Error\', ");

            if ((errorReg & 0x100000) == 0x100000)
                errBit.Append("\'CRC Responce Error\', ");

            if ((errorReg & 0x400000) == 0x400000)
                errBit.Append("\'Verify Fail\', ");

            return errBit.ToString();
        }

        /// <summary>
        /// Prints every bound register with its index in eight-digit hex, using one read per
        /// register; this includes both FIFO registers.
        /// </summary>
        public void DumpFpgaRegister(string operation)
        {
            Console.WriteLine(" Operation:  {0} ", operation);

            Console.WriteLine(" Reg(0): _cmdReg - Value:{0:X8} ", _cmdReg.Read());
            Console.WriteLine(" Reg(1): _argReg - Value:{0:X8} ", _argReg.Read());
            Console.WriteLine(" Reg(2): _cmdStatusReg - Value:{0:X8} ", _cmdStatusReg.Read());
            Console.WriteLine(" Reg(3): _respReg - Value:{0:X8} ", _respReg.Read());
            Console.WriteLine(" Reg(4): _clockReg - Value:{0:X8} ", _clockReg.Read());
            Console.WriteLine(" Reg(5): _errorReg - Value:{0:X8} ", _errorReg.Read());
            Console.WriteLine(" Reg(6): _dataReg - Value:{0:X8} ", _dataReg.Read());
            Console.WriteLine(" Reg(7): _numPagesReg - Value:{0:X8} ", _numPagesReg.Read());
            Console.WriteLine(" Reg(8): _respReg2 - Value:{0:X8} ", _respReg2.Read());
            Console.WriteLine(" Reg(9): _respReg3 - Value:{0:X8} ", _respReg3.Read());
            Console.WriteLine(" Reg(10):_respReg4 - Value:{0:X8} ", _respReg4.Read());

            Console.WriteLine(" Reg(12):_verifyExpectedReg - Value:{0:X8} ", _verifyExpectedReg.Read());
            Console.WriteLine(" Reg(13):_verifyActualReg - Value:{0:X8} ", _verifyActualReg.Read());
            Console.WriteLine(" Reg(14):_verifyErrorWordCountReg - Value:{0:X8} ", _verifyErrorWordCountReg.Read());

            Console.WriteLine(" Reg(16):_manualCtrlReg - Value:{0:X8} ", _manualCtrlReg.Read());
            Console.WriteLine(" Reg(17):_manualValueReg - Value:{0:X8} ", _manualValueReg.Read());

            Console.WriteLine(" Reg(18):_crcLoadValueReg - Value:{0:X8} ", _crcLoadValueReg.Read());
            Console.WriteLine(" Reg(19):_crcResultReg - Value:{0:X8} ", _crcResultReg.Read());

            Console.WriteLine(" Reg(24):_delayReg - Value:{0:X8} ", _delayReg.Read());
            Console.WriteLine(" Reg(25):_writeFifo ? - Value:{0:X8} ", _writeFifo.Read());
            Console.WriteLine(" Reg(26):_readFifo - Value:{0:X8} ", _readFifo.Read());
            
            Console.WriteLine(" Reg(27):_transferSize - Value:{0:X8} ", _transferSize.Read());
            Console.WriteLine(" Reg(28):_fifoStatusReg - Value:{0:X8} ", _fifoStatusReg.Read());
            Console.WriteLine(" Reg(29):_timeoutReg - Value:{0:X8} ", _timeoutReg.Read());

        }




        #endregion Private API




    }
}
