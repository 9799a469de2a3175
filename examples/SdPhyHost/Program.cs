/*
 * Runs the SD plug-in once on the in-memory programmer from Stubs and prints each result. It
 * builds the register file and a control board with seven pins, one of them (DAT2) open, plus
 * register settings for DUTs 1 and 2. It then calls the design only through IDutFpga and
 * IDutDeviceInSocketTests, with InitDut first. Last, it drives VhdlSdApi as an algorithm would:
 * just before each call that reads the card's answer, it writes that answer into the register by
 * hand.
 */
using System;
using AlbeRo.Viper.DriverInterface.Driver;
using AlbeRo.Viper.Fpga;
using NLog;
using SdPhy;
using Stubs;

namespace SdPhyHost
{
    /// <summary>Does the Viper host's part for DUT 1 on the stand-in programmer of stubs/.</summary>
    public static class Program
    {
        public static void Main()
        {
            // The host's logging: the design's errors go to standard error.
            LogManager.Setup().LoadConfiguration(builder => builder.ForLogger().WriteToConsole("${message}", stderr: true));

            // The programmer: DUT 1's FPGA registers, the control board with one open pin, the data channel.
            var hardware = new RegisterFile();
            var control = new ControlBoard();
            foreach (string pinName in new[] { "EX5", "CLK", "CMD", "DAT0", "DAT1", "DAT2", "DAT3" })
                control.PinResources.Add(new Pin(pinName));
            // DAT2 is one of the checked pins and is open, so the continuity line prints True and
            // DUT 1's display is set to FAIL.
            control.OpenPins.Add("DAT2");
            control.DutSpecificRegisterSettings.Add(new DutSpecificRegisterSetting { DutID = 1, DutSpecificAddressOffset = 32, RegisterValue = 0xA5A5 });
            // Only the entry whose DutID matches the DUT given to InitDut is written, so register
            // 32 prints 0xA5A5.
            control.DutSpecificRegisterSettings.Add(new DutSpecificRegisterSetting { DutID = 2, DutSpecificAddressOffset = 32, RegisterValue = 0x5A5A });
            var dut = new Dut(1);
            var dutData = new DutDataChannel();

            // The plug-in, as the host calls it.
            var design = new SdFpgaDesign();
            IDutFpga fpga = design;
            IDutDeviceInSocketTests socketTests = design;
            Console.WriteLine("FPGA bitstream: {0} bytes", fpga.FpgaBitStream.Length);
            Console.WriteLine("Hardware control: {0}", fpga.ConstructHardwareControl(hardware)?.ToString() ?? "none");
            fpga.InitDut(hardware, control, dut, dutData);
            Console.WriteLine("InitDut: DUT{0}, register 32 = 0x{1:X}, double speed licence: {2}", design.DutId, hardware.GetRegister(32).Read(), design.DoubleSpeedLicense);
            // No DUT was added to EmptyDuts, so this prints False.
            Console.WriteLine("Empty socket: {0}", socketTests.DoEmptySocketTest());
            Console.WriteLine("Continuity failed: {0}", socketTests.DoContinuityTest());

            // The library, as an algorithm calls it; the card answers through the FPGA's registers.
            var sdApi = new VhdlSdApi(hardware, control, dut, dutData);
            sdApi.VccPowerUp(3.3f);
            sdApi.VioPowerUp(3.3f);
            sdApi.ClockSpeed = SdClock.Mhz8;
            // With NoResponse the call returns null, so "no response" is printed.
            Console.WriteLine("CMD0: {0}", sdApi.SendCommand(0, SdResponseType.NoResponse)?.ToString() ?? "no response");
            // Register 3 is read lowest byte first, so 0x00000120 prints as 20-01-00-00; register
            // 2 stays 0, which gives Success.
            hardware.GetRegister(3).Write(0x00000120);
            SdResponse response = sdApi.SendCommand(55, SdResponseType.Response1);
            Console.WriteLine("CMD55: {0}, response {1}", response.Status, BitConverter.ToString(response.ResponseData));

            // The cast to byte wraps at 256, so the page runs 0 to 255 twice.
            var page = new byte[512];
            for (int i = 0; i < page.Length; i++)
                page[i] = (byte)i;
            Console.WriteLine("WriteDataFifo failed: {0}", sdApi.WriteDataFifo(page, false).Fail);
            // Every FIFO read returns this same word, so with the first flag false the first eight
            // bytes print as 11-22-33-44-11-22-33-44.
            hardware.GetRegister(26).Write(0x44332211);
            SdApiResponse read = sdApi.ReadPageWithFifo(out byte[] readPage, false, true);
            Console.WriteLine("ReadPageWithFifo failed: {0}, first bytes {1}", read.Fail, BitConverter.ToString(readPage, 0, 8));

            uint errors = sdApi.GetErrors();
            Console.WriteLine("Errors: 0x{0:X} {1}", errors, sdApi.GetCurrentPhyError(errors));
            sdApi.VioPowerDown();
            sdApi.VccPowerDown();
        }
    }
}
