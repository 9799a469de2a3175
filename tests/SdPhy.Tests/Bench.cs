using System;
using System.Collections.Generic;
using System.IO;
using AlbeRo.Viper.Fpga;
using SdPhy;
using Stubs;
using Xunit;

// Tests capture the console, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SdPhy.Tests
{
    /// <summary>DUT 1 on the stand-in programmer, as the example joins it; a test may put its own register at an index.</summary>
    internal class Bench : RegisterFile
    {
        /// <summary>
        /// Registers placed here shadow the shared file. Set them before Api() so the API sees them
        /// from the start.
        /// </summary>
        public readonly Dictionary<int, IRegister> Special = new Dictionary<int, IRegister>();
        public readonly ControlBoard Control = new ControlBoard();
        public readonly Dut Dut = new Dut(1);
        public readonly DutDataChannel Data = new DutDataChannel();

        public Bench()
        {
            foreach (string pinName in new[] { "EX5", "CMD", "DAT0", "DAT2" })
                Control.PinResources.Add(new Pin(pinName));
        }

        public override IRegister GetRegister(int index)
        {
            return Special.TryGetValue(index, out IRegister register) ? register : base.GetRegister(index);
        }

        public uint Reg(int index) => GetRegister(index).Read();

        public VhdlSdApi Api() => new VhdlSdApi(this, Control, Dut, Data);

        /// <summary>
        /// Console.Out is restored in finally, so a throwing action leaves later tests on the real
        /// console. This only holds because tests run one at a time.
        /// </summary>
        public static string Printed(Action action)
        {
            TextWriter console = Console.Out;
            var printed = new StringWriter();
            Console.SetOut(printed);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return printed.ToString();
        }
    }

    /// <summary>A register whose bits in High always read 1 and in Low always read 0.</summary>
    internal class StuckRegister : Register
    {
        public uint High;
        public uint Low;

        /// <summary>
        /// Low wins where a bit is in both masks. With Low = 1, writing 3 reads back 2.
        /// </summary>
        public override uint Read() => (base.Read() | High) & ~Low;
    }
}
