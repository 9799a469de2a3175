/*
 * Checks the design's InitDut and socket tests on a Bench; xUnit makes a new class instance, and
 * so a new Bench, for each test. FilteredDesign sets a pin filter and records each name passed to
 * GetRealPinName. Init builds one and hands it the bench through IDutFpga.InitDut, which every
 * test here runs before the calls it checks.
 */
using System;
using System.Collections.Generic;
using AlbeRo.Viper.DriverInterface.Driver;
using AlbeRo.Viper.DriverInterface.Enums;
using AlbeRo.Viper.Fpga;
using ViperExceptions;
using Xunit;

namespace SdPhy.Tests
{
    public class SdFpgaDesignTests
    {
        private readonly Bench bench = new Bench();

        /// <summary>The design with a pin filter, recording the pin names it logs.</summary>
        private class FilteredDesign : SdFpgaDesign
        {
            public readonly List<string> Logged = new List<string>();

            public FilteredDesign(params string[] filter)
            {
                // Set in the constructor, so the filter is already in place when Init passes the
                // design to InitDut.
                PinResourceFilter = filter;
            }

            public override string GetRealPinName(string inPin)
            {
                Logged.Add(inPin);
                return base.GetRealPinName(inPin);
            }
        }

        private FilteredDesign Init(params string[] filter)
        {
            var design = new FilteredDesign(filter);
            ((IDutFpga)design).InitDut(bench, bench.Control, bench.Dut, bench.Data);
            return design;
        }

        [Fact]
        public void FpgaBitStreamIsTheEmbeddedImage()
        {
            Assert.NotNull(((IDutFpga)new SdFpgaDesign()).FpgaBitStream);
        }

        [Fact]
        public void InitDutWritesOnlyThisDutsSettingsAndGetsNoLicence()
        {
            // An all-ones value checks that the full 32 bits reach register 32 unchanged.
            bench.Control.DutSpecificRegisterSettings.Add(new DutSpecificRegisterSetting { DutID = 1, DutSpecificAddressOffset = 32, RegisterValue = 0xFFFFFFFF });
            // DUT 2's setting targets register 33, which must stay 0 because the bench is DUT 1.
            bench.Control.DutSpecificRegisterSettings.Add(new DutSpecificRegisterSetting { DutID = 2, DutSpecificAddressOffset = 33, RegisterValue = 7 });

            SdFpgaDesign design = Init();

            Assert.Equal(1, design.DutId);
            Assert.Equal(0xFFFFFFFF, bench.Reg(32));
            Assert.Equal(0u, bench.Reg(33));
            Assert.Equal(200000u, bench.Reg(29));   // the SD API's write time-out: the API was created
            Assert.False(design.DoubleSpeedLicense);
            Assert.Null(design.ConstructHardwareControl(bench));
            Assert.Empty(design.InterposerPinResources);
        }

        [Fact]
        public void InitDutThrowsWhenTheReadBackDiffers()
        {
            // Bit 0 of register 32 always reads 0, so writing 3 reads back as 2, the mismatch the
            // message reports.
            bench.Special[32] = new StuckRegister { Low = 1 };
            bench.Control.DutSpecificRegisterSettings.Add(new DutSpecificRegisterSetting { DutID = 1, DutSpecificAddressOffset = 32, RegisterValue = 3 });

            Exception error = Assert.Throws<Exception>(() => Init());
            Assert.Contains("Tried to Set:3, Readback:2", error.Message);
        }

        [Fact]
        public void ContinuityTestFailsTheDutOnAnOpenPin()
        {
            bench.Control.OpenPins.Add("DAT2");
            FilteredDesign design = Init();

            Assert.True(((IDutDeviceInSocketTests)design).DoContinuityTest());
            Assert.Equal(DutState.FAIL, bench.Control.Display[1]);
            // Only the failing pin goes through GetRealPinName; EX5, CMD and DAT0 pass and are
            // never named.
            Assert.Equal(new[] { "DAT2" }, design.Logged);

            bench.Control.OpenPins.Clear();
            // Clearing the open pins makes the same design pass, so the check is run again on each
            // call rather than kept from the first.
            Assert.False(design.DoContinuityTest());
        }

        [Fact]
        public void PinResourceFilterSkipsChecksAndRejects()
        {
            bench.Control.OpenPins.Add("DAT2");
            // With the "&SKIP" suffix the open DAT2 does not count and the check passes; plain
            // "DAT2" checks it and reports the failure.
            Assert.False(Init("DAT2&SKIP", "CMD").DoContinuityTest());
            Assert.True(Init("DAT2", "CMD").DoContinuityTest());

            // An entry marked "&OPTIONAL" and a name matching no bench pin both make the check
            // throw Sd_ContinuityItemMissing.
            foreach (string missing in new[] { "DAT2&OPTIONAL", "UNKNOWN" })
            {
                var error = Assert.Throws<ViperException>(() => Init(missing).DoContinuityTest());
                Assert.Equal(ErrorCodes.Sd_ContinuityItemMissing, error.ErrorCode);
            }
        }

        [Fact]
        public void EmptySocketTestChecksOnlyThisDut()
        {
            SdFpgaDesign design = Init();
            bench.Control.EmptyDuts.Add(2);
            // Only DUT 2 is empty, so the check for DUT 1 reports false; once DUT 1 is added it
            // reports true.
            Assert.False(((IDutDeviceInSocketTests)design).DoEmptySocketTest());

            bench.Control.EmptyDuts.Add(1);
            Assert.True(design.DoEmptySocketTest());
        }
    }
}
