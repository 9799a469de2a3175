// Plain stand-in for the device programmer's hardware: the DUT FPGA's register file, the control board,
// its pins, a DUT and the DUT data channel. It holds what its caller sets and does no more.
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeRo.Viper.DriverInterface.Driver;
using AlbeRo.Viper.DriverInterface.Enums;
using AlbeRo.Viper.Fpga;

namespace Stubs
{
    /// <summary>A register holding one uint.</summary>
    public class Register : IRegister
    {
        private uint value;

        public virtual uint Read()
        {
            return value;
        }

        public virtual void Write(uint value)
        {
            this.value = value;
        }

        /// <summary>Bits startBit to startBit + width - 1.</summary>
        public uint ReadBitMask(int startBit, int width)
        {
            return (Read() >> startBit) & Mask(width);
        }

        public void WriteBitMask(uint value, int startBit, int width)
        {
            Write((Read() & ~(Mask(width) << startBit)) | ((value & Mask(width)) << startBit));
        }

        private static uint Mask(int width)
        {
            return (uint)((1UL << width) - 1);
        }
    }

    /// <summary>The DUT FPGA's registers: the same register for the same index.</summary>
    public class RegisterFile : IHardware
    {
        private readonly Dictionary<int, IRegister> registers = new Dictionary<int, IRegister>();

        public virtual IRegister GetRegister(int index)
        {
            if (!registers.TryGetValue(index, out IRegister register))
                registers[index] = register = new Register();

            return register;
        }
    }

    /// <summary>Control board: grants no feature, no licence included.</summary>
    public class ControlBoard : IHardwareControl, IFeatureDiscovery
    {
        public List<IPinResource> PinResources { get; } = new List<IPinResource>();

        public List<DutSpecificRegisterSetting> DutSpecificRegisterSettings { get; } = new List<DutSpecificRegisterSetting>();

        /// <summary>Names of the pins that fail the continuity check.</summary>
        public HashSet<string> OpenPins { get; } = new HashSet<string>();

        public HashSet<int> EmptyDuts { get; } = new HashSet<int>();

        public Dictionary<int, DutState> Display { get; } = new Dictionary<int, DutState>();

        /// <summary>Volts on each rail, such as "DUT1 Vcc" or "Vadj".</summary>
        public Dictionary<string, float> Power { get; } = new Dictionary<string, float>();

        public List<IPinResource> DutContinuityCheck(IDut dut, List<IPinResource> pins)
        {
            return pins.Where(pin => OpenPins.Contains(pin.PinName)).ToList();
        }

        public void SetDutDisplay(IDut dut, DutState state)
        {
            Display[dut.Id] = state;
            Console.WriteLine("DUT{0} display: {1}", dut.Id, state);
        }

        public bool IsDutEmpty(IDut dut)
        {
            return EmptyDuts.Contains(dut.Id);
        }

        public void VccPowerUp(IDut dut, float voltage) => SetPower($"DUT{dut.Id} Vcc", voltage);

        public void VioPowerUp(IDut dut, float voltage) => SetPower($"DUT{dut.Id} Vio", voltage);

        public void VadjPowerUp(float voltage) => SetPower("Vadj", voltage);

        public void VccPowerDown(IDut dut) => SetPower($"DUT{dut.Id} Vcc", 0);

        public void VioPowerDown(IDut dut) => SetPower($"DUT{dut.Id} Vio", 0);

        public object GetDiscoverableFeature(string name)
        {
            return false;
        }

        private void SetPower(string rail, float voltage)
        {
            Power[rail] = voltage;
            Console.WriteLine("{0}: {1} V", rail, voltage);
        }
    }

    public class Pin : IPinResource
    {
        public Pin(string pinName)
        {
            PinName = pinName;
        }

        public string PinName { get; }

        public bool Level { get; private set; }

        public bool Output { get; private set; }

        public void SetPin(IDut dut, IHardwareControl control, bool value) => Level = value;

        public void SetPinDirection(IDut dut, IHardwareControl control, bool output) => Output = output;

        public bool ReadPin(IDut dut, IHardwareControl control) => Level;
    }

    public class Dut : IDut
    {
        public Dut(int id)
        {
            Id = id;
        }

        public int Id { get; }
    }

    /// <summary>Data channel: copies the bytes loaded for a DUT into the caller's buffer.</summary>
    public class DutDataChannel : IDutData
    {
        public Dictionary<int, byte[]> Loaded { get; } = new Dictionary<int, byte[]>();

        public void ReadFromDut(int dutId, byte[] data, int size)
        {
            Array.Copy(Loaded[dutId], data, size);
        }
    }
}
