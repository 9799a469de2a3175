// Stand-in for the Viper host framework's interfaces (AlbeRo.Viper.*): what the host calls on the plug-in and
// what it hands to it. Only the members that SdPhy and its example use.
using System.Collections.Generic;
using System.IO;
using AlbeRo.Viper.DriverInterface.Driver;
using AlbeRo.Viper.DriverInterface.Enums;

namespace AlbeRo.Viper.Fpga
{
    /// <summary>DUT FPGA design that the host loads for each socket.</summary>
    public interface IDutFpga
    {
        Stream FpgaBitStream { get; }

        IHardwareControl ConstructHardwareControl(IHardware controlHardware);

        void InitDut(IHardware dutHardware, IHardwareControl control, IDut dut, IDutData dutData);
    }

    /// <summary>Register space of an FPGA.</summary>
    public interface IHardware
    {
        IRegister GetRegister(int index);
    }

    /// <summary>One 32-bit FPGA register.</summary>
    public interface IRegister
    {
        uint Read();

        void Write(uint value);

        uint ReadBitMask(int startBit, int width);

        void WriteBitMask(uint value, int startBit, int width);
    }
}

namespace AlbeRo.Viper.DriverInterface.Driver
{
    /// <summary>Control board of the programmer: pins, DUT power, display and socket checks.</summary>
    public interface IHardwareControl
    {
        List<IPinResource> PinResources { get; }

        List<DutSpecificRegisterSetting> DutSpecificRegisterSettings { get; }

        /// <returns>The pins that failed.</returns>
        List<IPinResource> DutContinuityCheck(IDut dut, List<IPinResource> pins);

        void SetDutDisplay(IDut dut, DutState state);

        bool IsDutEmpty(IDut dut);

        void VccPowerUp(IDut dut, float voltage);

        void VioPowerUp(IDut dut, float voltage);

        void VadjPowerUp(float voltage);

        void VccPowerDown(IDut dut);

        void VioPowerDown(IDut dut);
    }

    /// <summary>A register value that the host sets for one DUT only.</summary>
    public class DutSpecificRegisterSetting
    {
        public int DutID { get; set; }

        public uint DutSpecificAddressOffset { get; set; }

        public uint RegisterValue { get; set; }
    }

    /// <summary>Features of the programmer that a design can ask for by name.</summary>
    public interface IFeatureDiscovery
    {
        object GetDiscoverableFeature(string name);
    }

    public interface IDut
    {
        int Id { get; }
    }

    /// <summary>Data channel from a DUT.</summary>
    public interface IDutData
    {
        void ReadFromDut(int dutId, byte[] data, int size);
    }

    public interface IPinResource
    {
        string PinName { get; }

        void SetPin(IDut dut, IHardwareControl control, bool value);

        void SetPinDirection(IDut dut, IHardwareControl control, bool output);

        bool ReadPin(IDut dut, IHardwareControl control);
    }

    /// <summary>Socket tests that the host runs through the design.</summary>
    public interface IDutDeviceInSocketTests
    {
        bool DoContinuityTest();

        bool DoEmptySocketTest();
    }
}

namespace AlbeRo.Viper.DriverInterface.Enums
{
    public enum DutState
    {
        FAIL
    }
}
