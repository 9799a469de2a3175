/*
 * Tests VhdlSdApi against a Bench register file: each test writes registers to play the FPGA and
 * card, calls the API and checks what it wrote or decoded. The register roles these tests rely on
 * are as follows. Register 0 holds the response type times 256 plus the command index, and
 * register 1 the argument. Register 2 holds the status, registers 10, 9, 8 and 3 the response, and
 * register 5 the error bits. Register 6 holds control and busy bits, register 7 the first argument
 * of the block calls, and registers 25 and 26 the FIFO words. The bench keeps register 5's value,
 * so a bit written once stays visible to later calls unless the API clears it.
 */
using System;
using System.Linq;
using AlgoFoundation;
using ViperExceptions;
using Xunit;

namespace SdPhy.Tests
{
    public class VhdlSdApiTests
    {
        private readonly Bench bench = new Bench();

        /// <summary>
        /// Register 6 then reads the given bits as 1 whatever is written, so the API waits on a
        /// transfer or card that never finishes.
        /// </summary>
        private VhdlSdApi Busy(uint bits)
        {
            bench.Special[6] = new StuckRegister { High = bits };
            return bench.Api();
        }

        [Fact]
        public void SendCommandWritesArgumentAndTypeAndReadsTheResponse()
        {
            VhdlSdApi api = bench.Api();
            bench.GetRegister(3).Write(0x44332211);

            SdResponse response = api.SendCommand(17, 0x1234, SdResponseType.Response1);
            Assert.Equal(0x1234u, bench.Reg(1));
            // Response1 is type 1, so command 17 gives 1 × 256 + 17 = 0x111.
            Assert.Equal(1u * 256 + 17, bench.Reg(0));
            Assert.Equal(SdResponseStatus.Success, response.Status);
            Assert.Equal(new byte[] { 0x11, 0x22, 0x33, 0x44 }, response.ResponseData);

            Assert.Null(api.SendCommand(0, SdResponseType.NoResponse));
            // NoResponse is type 0, and the overload without an argument writes 0 over the earlier
            // 0x1234.
            Assert.Equal(0u, bench.Reg(0));
            Assert.Equal(0u, bench.Reg(1));

            api.SendCommand(7, SdResponseType.Response1B);
            // Response1B is type 3 and Response2 is type 2, so the field value is not the enum's
            // position.
            Assert.Equal(3u * 256 + 7, bench.Reg(0));
            // With register 6 idle the wait returns false; the busy test gets true with bit 4 held
            // set.
            Assert.False(api.WaitForCardNotBusy(10));
        }

        [Fact]
        public void Response2HasSixteenBytesFromTheFourRegistersAndStatusBitZeroIsTimeout()
        {
            VhdlSdApi api = bench.Api();
            bench.GetRegister(10).Write(0x03020100);
            bench.GetRegister(9).Write(0x07060504);
            bench.GetRegister(8).Write(0x0B0A0908);
            // The response is taken from registers 10, 9, 8 and 3 in that order, each lowest byte
            // first, so this fill yields bytes 0 to 15.
            bench.GetRegister(3).Write(0x0F0E0D0C);
            // Status bit 0 set is reported as Timeout.
            bench.GetRegister(2).Write(1);

            SdResponse response = api.SendCommand(2, SdResponseType.Response2);
            Assert.Equal(2u * 256 + 2, bench.Reg(0));
            Assert.Equal(Enumerable.Range(0, 16).Select(i => (byte)i), response.ResponseData);
            Assert.Equal(SdResponseStatus.Timeout, response.Status);
        }

        [Fact]
        public void BusyFpgaPastTheTimeoutThrowsUnlessTimeoutIsAllowed()
        {
            VhdlSdApi api = Busy(0x10);

            // While the FPGA stays busy past its time-out the call throws IncorrectSetup naming
            // the command; passing true as the last argument returns a response instead.
            var error = Assert.Throws<ViperException>(() => api.SendCommand(8, 0x1AA, SdResponseType.Response1));
            Assert.Equal(ErrorCodes.IncorrectSetup, error.ErrorCode);
            Assert.Contains("CMD:0x08", error.Message);
            Assert.NotNull(api.SendCommand(8, 0x1AA, SdResponseType.Response1, true));
            Assert.True(api.WaitForCardNotBusy(10));
        }

        [Fact]
        public void BlockWriteStartsOnlyForFullPagesAndReportsErrorBits()
        {
            VhdlSdApi api = bench.Api();

            // A 256-byte transfer is refused before register 7 is touched; 512 bytes is accepted.
            SdApiResponse response = api.BeginWriteData(3, 256);
            Assert.True(response.Fail);
            Assert.Equal(0u, bench.Reg(7));

            Assert.False(api.BeginWriteData(3, 512).Fail);
            Assert.Equal(3u, bench.Reg(7));
            Assert.False(api.EndWriteData(100).Fail);

            // Bit 19 decodes as Write Timeout Error, and because register 5 keeps it, the next
            // BeginWriteData reports it too.
            bench.GetRegister(5).Write(0x80000);
            response = api.EndWriteData(100);
            Assert.True(response.Fail);
            Assert.Equal(0x80000u, response.ResponseValue);
            Assert.Contains("'Write Timeout Error'", response.ResponseString);
            Assert.Contains("'Write Timeout Error'", api.BeginWriteData(1, 512).ResponseString);
        }

        [Fact]
        public void BlockWriteTimesOutWhileTheTransferRuns()
        {
            // With bit 0 of register 6 stuck set, ending the write times out with this text.
            Assert.Equal("DMA write timed out", Busy(1).EndWriteData(5).ResponseString);
        }

        [Fact]
        public void BlockVerifyReportsTheAddressAndWordsOfAMismatch()
        {
            VhdlSdApi api = bench.Api();
            Assert.False(api.BeginVerifyData(2, 512, 4096, 3).Fail);
            Assert.Equal(1u, bench.GetRegister(6).ReadBitMask(9, 1));   // read direction
            Assert.False(api.EndVerifyData(100, 0).Fail);

            // Bit 22 selects the mismatch report; registers 12 and 13 give the expected and actual
            // words.
            bench.GetRegister(5).Write(0x400000);
            bench.GetRegister(14).Write(5);
            bench.GetRegister(12).Write(0xAB);
            bench.GetRegister(13).Write(0xCD);
            SdApiResponse response = api.EndVerifyData(100, 0);
            Assert.True(response.Fail);
            // With register 14 at 5, the address 0x3014 equals 3 × 4096 + 5 × 4.
            Assert.Equal("Verify Error @ Address: 0x3014 Expected: 0xAB Actual: 0xCD ", response.ResponseString);

            // Any other error bit, here bit 16, gives the generic error-bits text instead.
            bench.GetRegister(5).Write(0x10000);
            Assert.StartsWith("EndVerifyData: Error bits", api.EndVerifyData(100, 0).ResponseString);
        }

        [Fact]
        public void BlockReadCopiesTheDutDataAndReportsErrorBits()
        {
            VhdlSdApi api = bench.Api();
            // A 1024-byte page is refused; the block calls here work in 512-byte pages.
            Assert.Throws<ArgumentException>(() => api.BeginReadData(1, 1024));

            byte[] card = Enumerable.Range(0, 1024).Select(i => (byte)(i * 7)).ToArray();
            bench.Data.Loaded[1] = card;
            var data = new byte[1024];
            // Two 512-byte pages fill the 1024-byte buffer from the data loaded for DUT 1.
            Assert.False(api.ReadData(2, 512, data, 100).Fail);
            Assert.Equal(card, data);
            Assert.Equal(2u, bench.Reg(7));

            // Bit 17 fails the ECSD read, EndReadDataEcsd and the plain EndReadData alike.
            bench.GetRegister(5).Write(0x20000);
            Assert.True(api.ReadDataEcsd(1, 512, data, 100).Fail);
            Assert.Equal(0x20000u, api.EndReadDataEcsd(100).ResponseValue);
            Assert.StartsWith("EndReadData: Error bits", api.EndReadData(100).ResponseString);
        }

        [Fact]
        public void FifoTransfersKeepTheByteOrder()
        {
            VhdlSdApi api = bench.Api();
            byte[] page = Enumerable.Range(0, 512).Select(i => (byte)i).ToArray();

            // Bytes are packed four to a word, lowest byte first when the flag is false.
            Assert.False(api.WriteDataFifo(page, false).Fail);
            Assert.Equal(0xFFFEFDFCu, bench.Reg(25));   // the last word written: bytes 508 to 511
            api.WriteDataFifo(page, true);
            Assert.Equal(0x00010203u, bench.Reg(25));   // msb first: bytes 3 down to 0

            bench.GetRegister(26).Write(0x44332211);
            Assert.False(api.ReadPageWithFifo(out byte[] data, false, false).Fail);
            Assert.Equal(new byte[] { 0x11, 0x22, 0x33, 0x44, 0x11 }, data.Take(5));
            // With true each word is unpacked highest byte first, so the page ends 44-33-22-11.
            api.ReadPageWithFifo(out data, true, false);
            Assert.Equal(new byte[] { 0x44, 0x33, 0x22, 0x11 }, data.Skip(508));

            // The no-CRC read takes a byte count, here 6; with true the two bytes of each 16-bit
            // half swap, giving 22-11-44-33-22-11.
            api.ReadPageWithFifoNoCrc(out data, false, 6);
            Assert.Equal(new byte[] { 0x11, 0x22, 0x33, 0x44, 0x11, 0x22 }, data);
            api.ReadPageWithFifoNoCrc(out data, true, 6);
            Assert.Equal(new byte[] { 0x22, 0x11, 0x44, 0x33, 0x22, 0x11 }, data);
        }

        [Fact]
        public void FifoReadKeepsDataOnlyOnACrc16Error()
        {
            VhdlSdApi api = bench.Api();
            bench.GetRegister(26).Write(0x44332211);

            bench.GetRegister(5).Write(0x10000);
            // A CRC16 error (bit 16) fails the read but keeps the bytes.
            Assert.True(api.ReadPageWithFifoNoCrc(out byte[] data, false, 4).Fail);
            Assert.Equal(new byte[] { 0x11, 0x22, 0x33, 0x44 }, data);

            bench.GetRegister(5).Write(0x20000);
            // A read time-out (bit 17) fails it, zeroes the page and clears register 5.
            Assert.True(api.ReadPageWithFifo(out data, false, false).Fail);
            Assert.All(data, b => Assert.Equal(0, b));
            Assert.Equal(0u, bench.Reg(5));
        }

        [Fact]
        public void PhySetUpReachesItsRegisters()
        {
            VhdlSdApi api = bench.Api();
            // BeginReadData applies these: Bit8 puts 8 in bits 16 to 23 of register 6 and Ddr sets
            // bit 7; Bit1 later puts 1 there.
            api.DataWidth = SdDataWidth.Bit8;
            api.DataMode = SdDataMode.Ddr;
            api.BeginReadData(1, 512);
            Assert.Equal(8u, bench.GetRegister(6).ReadBitMask(16, 8));
            Assert.Equal(1u, bench.GetRegister(6).ReadBitMask(7, 1));
            api.DataWidth = SdDataWidth.Bit1;
            api.BeginReadData(1, 512);
            Assert.Equal(1u, bench.GetRegister(6).ReadBitMask(16, 8));

            api.ClockSpeed = SdClock.Mhz8;
            Assert.Equal((uint)SdClock.Mhz8, bench.Reg(4));
            // StopClock sets bit 17 of register 16; StartClock clears it and sets bit 17 of
            // register 17.
            api.StopClock();
            Assert.Equal(1u, bench.GetRegister(16).ReadBitMask(17, 1));
            api.StartClock();
            Assert.Equal(0u, bench.GetRegister(16).ReadBitMask(17, 1));
            Assert.Equal(1u, bench.GetRegister(17).ReadBitMask(17, 1));

            Assert.True(api.SetTuningValue(0x1F));
            Assert.Equal(0x1Fu, api.GetTuningValues());
            api.SetTransferSize(512);
            Assert.Equal(512u, bench.Reg(27));
            api.SetWriteTimeOut(10);
            // The time-out is stored times 100, so 10 becomes 1000.
            Assert.Equal(1000u, bench.Reg(29));
            api.SimulateData = true;
            Assert.True(api.SimulateData);

            bench.GetRegister(6).Write(0x40F);
            // Bits 0 to 3 and bit 10 of register 6 must end cleared.
            api.ResetCommandInterface();
            Assert.Equal(0u, bench.Reg(6) & 0x40F);
        }

        [Theory]
        [InlineData(DutCrcMode.DisableSocketCrcEngine, 0u)]
        [InlineData(DutCrcMode.CrcOnRead, 2u)]
        [InlineData(DutCrcMode.CrcOnWrite, 1u)]
        [InlineData(DutCrcMode.CrcOnReadBufferMode, 6u)]
        [InlineData(DutCrcMode.CrcOnWriteBufferMode, 5u)]
        public void CrcLoadValueSetsTheModeBits(DutCrcMode mode, uint bits)
        {
            VhdlSdApi api = bench.Api();
            // Bits 13 to 15 start all set, so each expected value proves the mode is written over
            // them, not ORed in; the buffer modes add 4 to the read and write values.
            bench.GetRegister(6).WriteBitMask(7, 13, 3);
            uint control = api.SetCrcLoadValue(0xBEEF, mode);

            Assert.Equal(0xBEEFu, bench.Reg(18));
            Assert.Equal(bits, (control >> 13) & 7);
            // Bit 12 of the returned control word is clear in every mode.
            Assert.Equal(0u, (control >> 12) & 1);
            bench.GetRegister(19).Write(0x1234);
            Assert.Equal(0x1234, api.GetCrcResultRegisterValue());
        }

        [Fact]
        public void ErrorsAreDecodedAndRegistersDumped()
        {
            VhdlSdApi api = bench.Api();
            // 0x5F0000 sets bits 16 to 20 and 22, decoded lowest bit first into the six names
            // below.
            bench.GetRegister(5).Write(0x5F0000);

            Assert.Equal(0x5F0000u, api.GetErrors());
            Assert.Equal("'Error Bit = 'Read CRC16 Error', 'Read Time Out', 'Read Stop Bit Error', 'Write Timeout Error', 'CRC Responce Error', 'Verify Fail', ",
                api.GetCurrentPhyError(api.GetErrors()));
            // The dump prints each register's value as eight hex digits.
            Assert.Contains("Reg(5): _errorReg - Value:005F0000", Bench.Printed(() => api.DumpFpgaRegister("after write")));
        }

        [Fact]
        public void PinsAreSetAndReadByName()
        {
            VhdlSdApi api = bench.Api();
            api.SetPin("CMD", true);
            Assert.True(api.ReadPin("CMD"));
            // An unknown pin name reads as false rather than throwing.
            Assert.False(api.ReadPin("NONE"));

            api.SetDebugPin("DAT0", true);
            var dat0 = (Stubs.Pin)bench.Control.PinResources.Find(p => p.PinName == "DAT0");
            // SetDebugPin both makes the pin an output and drives its level.
            Assert.True(dat0.Output && dat0.Level);
            Assert.Contains("Debug Pin NONE  NOT FOUND", Bench.Printed(() => api.SetDebugPin("NONE", true)));

            api.ResetPin(true);
            // ResetPin drives the EX5 pin.
            Assert.True(api.ReadPin("EX5"));
        }

        [Fact]
        public void PowerGoesThroughTheControlBoard()
        {
            VhdlSdApi api = bench.Api();
            api.VccPowerUp(3.3f);
            api.VioPowerUp(1.8f);
            api.VioAdjOnlyPowerUp(1.2f);
            // DUT rails are keyed by the DUT's id, while the Vadj rail has one shared key.
            Assert.Equal(3.3f, bench.Control.Power["DUT1 Vcc"]);
            Assert.Equal(1.8f, bench.Control.Power["DUT1 Vio"]);
            Assert.Equal(1.2f, bench.Control.Power["Vadj"]);

            api.VccPowerDown();
            api.VioPowerDown();
            // Powering down writes 0 V to the same keys.
            Assert.Equal(0f, bench.Control.Power["DUT1 Vcc"]);
            Assert.Equal(0f, bench.Control.Power["DUT1 Vio"]);
        }
    }
}
