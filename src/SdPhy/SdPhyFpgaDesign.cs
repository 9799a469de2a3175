/*
 * Drives the DUT-side FPGA for SD PHY testing by supplying the embedded bitstream, initializing a
 * DUT and running socket checks. InitDut must run first, because it stores the control and DUT
 * that the continuity and empty-socket tests read. It also creates the SD API once and writes and
 * verifies each DUT-specific register setting for this DUT.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using AlgoFoundation;
using NLog;
using AlbeRo.Viper.Fpga;
using ViperExceptions;

/// \file SdPhyFpgaDesign.cs
/// \brief Dut FPGA driver definition for SD PHY testing.

using AlbeRo.Viper.DriverInterface.Driver;
using AlbeRo.Viper.DriverInterface.Enums;

namespace SdPhy
{
    // SD provider DUT FPGA interface (to DUT's FPGA).
    public class SdFpgaDesign : MarshalByRefObject, IDutFpga, IDutDeviceInSocketTests
    {
        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        protected IHardwareControl Control;
        protected IDut Dut;

        public int DutId { get; set; }
        /// <summary>
        /// Each read calls GetManifestResourceStream again, so every caller gets a new stream to
        /// dispose, and gets null if no resource with that name is embedded.
        /// </summary>
        public Stream FpgaBitStream => Assembly.GetExecutingAssembly().GetManifestResourceStream("SdPhy.sdphy.bit");

        private List<IPinResource> interposerPinResources;

        public bool DoubleSpeedLicense;
        public List<IPinResource> InterposerPinResources
        {
            get
            {
                // Created lazily so the property never returns null.
                if (interposerPinResources == null)
                    interposerPinResources = new List<IPinResource>();

                return interposerPinResources;
            }
        }


        /// <summary>
        /// Return a IHardwareControl object containing a list of pins on the control board 
        /// which must be initialized in order to communicate with the FPGA.
        /// </summary>
        public IHardwareControl ConstructHardwareControl(IHardware controlHardware)
        {
            return null;
        }

        public string[] PinResourceFilter
        {
            get;
            protected set;
        }
        

        protected VhdlSdApi SdApi 
        { 
            get; 
            set; 
        }

        public void InitDut(IHardware dutHardware, IHardwareControl control, IDut dut, IDutData dutData)
        {
            // The SD API is built on the first call only, and later calls reuse it even with
            // different hardware, while the fields below are overwritten every time.
            if (SdApi == null)
            {
                if (control is IFeatureDiscovery controlWithFeature)
                    controlWithFeature.GetDiscoverableFeature("Duts100MHzCapable");

                var _this = control as IFeatureDiscovery;
                // The 'is true' test treats a null control, a missing feature and any non-true
                // result alike as no license.
                if (_this?.GetDiscoverableFeature("TurboBoostLicensed") is true)
                    DoubleSpeedLicense = true;

                SdApi = new VhdlSdApi(dutHardware, control, dut, dutData);

            }

            this.Dut = dut;
            this.Control = control;
            this.DutId = dut.Id;

            // Only settings whose DutID matches this DUT are applied, each written at its register
            // offset and read back.
            foreach (var dsrs in control.DutSpecificRegisterSettings)
            {
                if (dsrs.DutID == dut.Id)
                {
                    IRegister dsr = dutHardware.GetRegister((int)dsrs.DutSpecificAddressOffset);
                    // The unchecked block lets the cast to uint wrap instead of throwing if the
                    // build is checked.
                    unchecked
                    {
                        dsr.Write((uint)dsrs.RegisterValue);
                    }

                    uint readBack = dsr.Read();
                    unchecked
                    {
                        // A mismatched readback throws with the DUT, attempted value and value
                        // read, and any later settings are not applied.
                        if (readBack != dsrs.RegisterValue)
                        {
                            throw new Exception(String.Format("DutSpecificRegisterSetting Error::  DutID:{0}, Tried to Set:{1}, Readback:{2}.",
                                dut.Id,
                                dsrs.RegisterValue,
                                readBack));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the name unchanged; subclasses can override it to map names for the failure log.
        /// </summary>
        public virtual string GetRealPinName(string inPin)
        {
            return inPin;
        }

        public virtual bool DoContinuityTest()
        {
            List<IPinResource> pinList;

            // With no filter, every pin the control lists is tested.
            if (PinResourceFilter == null || PinResourceFilter.Length == 0)
            {
                pinList = Control.PinResources;
            }
            else
            {
                pinList = new List<IPinResource>();
                foreach (string pinName in PinResourceFilter)
                {
                    // A name containing '&' is never looked up: 'CMD&SKIP' is left out, while a
                    // second part without SKIP throws as missing.
                    string[] parts = pinName.Split('&');
                    if (parts.Length > 1)
                    {
                        if (!parts[1].Contains("SKIP"))
                            throw new ViperException(ErrorCodes.Sd_ContinuityItemMissing, $"Pin '{pinName}' not found");
                    }
                    else
                    {
                        // An unknown name throws, so one bad filter entry stops the test before
                        // any pin is checked.
                        if (Control.PinResources.Any(x => x.PinName == parts[0]))
                        {
                            pinList.Add(Control.PinResources.Find(x => x.PinName == parts[0]));
                        }
                        else
                            throw new ViperException(ErrorCodes.Sd_ContinuityItemMissing, $"Pin '{pinName}' not found");
                    }
                }
            }

            List<IPinResource> listOfDutPinsFailedContinuity = Control.DutContinuityCheck(Dut, pinList);

            // Any returned pin sets the DUT display to FAIL and logs one line per pin, and the
            // method returns true, so true means failure here.
            if (listOfDutPinsFailedContinuity.Count != 0)
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                Control.SetDutDisplay(Dut, DutState.FAIL);
                sb.AppendLine($"DUT {Dut.Id} Continuity FAIL, on following pins:");

                foreach (IPinResource pin in listOfDutPinsFailedContinuity)
                {
                    sb.AppendLine($"    DUT {Dut.Id}:{GetRealPinName(pin.PinName)}");
                }
                Logger.Error(sb.ToString());
                return true;
            }

            return false;
        }

        public virtual bool DoEmptySocketTest()
        {
            // Check only the current DUT.
            return Control.IsDutEmpty(Dut);
        }
    }
}
