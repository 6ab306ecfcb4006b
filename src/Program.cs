/*
 * Reads or sets the power state of a PCIe slot through three native functions in mxpcie.dll. Main
 * parses the -i, -m and -t switches, then sets the state when -m is present and otherwise only
 * reads it. After a successful set, the slot's status is read back and printed. A negative return
 * from any native call counts as failure, and a failed read prints nothing.
 */
using CommandLine;
using CommandLine.Text;

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
namespace mx_pcie_ctl
{
    class Program
    {
        #region Options
        /// <summary>
        /// PCIEStatus and DelayTime are nullable so that an omitted switch stays null, which lets
        /// the code choose between the set and read paths.
        /// </summary>
        class Options
        {
            [Option('i', Required = true, HelpText = "-i <#PCIE Slot index> (Start from 0)")]
            public uint PCIESlotIndex { get; set; }

            [Option('m', Required = false, Default = null, HelpText = "-m <pcie power status>\n \t\t0 --> PCIE power off\n\t\t1 --> PCIE power on\n")]
            public Nullable<int> PCIEStatus { get; set; }

            [Option('t', Required = false, Default = null, HelpText = @"-t <#PCIE Reset Delay time(ms)>")]
            public Nullable<int> DelayTime { get; set; }

            /// <summary>
            /// These examples appear in the generated usage text under the given alias.
            /// </summary>
            [Usage(ApplicationAlias = "brinofen-pcie-ctl")]
            public static IEnumerable<Example> Examples
            {
                get
                {
                    yield return new Example("Get pcie power status from pcie slot 1", new Options { PCIESlotIndex = 1});
                    yield return new Example("Set pcie slot 1 power on", new Options { PCIESlotIndex = 1 , PCIEStatus = 1});   
                    yield return new Example("Set pcie slot 1 power on with delay Time 200ms", new Options { PCIESlotIndex = 1, PCIEStatus = 1 , DelayTime = 200});
                }
            }
        }
        #endregion

        /// <summary>
        /// The callers treat a negative return as failure and any other value as the slot's power
        /// status.
        /// </summary>
        [DllImport("mxpcie.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int GetPCIESlotStatus(int port);

        [DllImport("mxpcie.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int SetPCIESlotStatusWithReset(int port, int mode, int time);

        [DllImport("mxpcie.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int SetPCIESlotStatus(int port, int mode);

        static void Main(string[] args)
        {
           
            // WithParsed runs only when parsing succeeds, so a missing -i or an unparsable value
            // stops here without touching the slot.
            Parser.Default.ParseArguments<Options>(args)
                .WithParsed(opts => {
                    if (opts.PCIEStatus != null)
                        SetModeAction(opts);
                    else
                        GetModeAction(opts);
                });
        }


        /// <summary>
        /// With -t the reset variant is called with the delay. For example, "-i 1 -m 1 -t 200"
        /// calls SetPCIESlotStatusWithReset(1, 1, 200).
        /// </summary>
        private static void SetModeAction(Options opts)
        {
            Action_Struct state = new Action_Struct();

            state.index = (int)opts.PCIESlotIndex;
            if (opts.DelayTime != null)
            {
           
                if (SetPCIESlotStatusWithReset(state.index, (int)opts.PCIEStatus, (int)opts.DelayTime) < 0)
                {
                    Console.WriteLine("Failed to set PCIE slot {0} power status.", state.index);
                    return;
                }

                // The status is read back after the set so that the printed state is the one the
                // slot reports.
                state.status = GetPCIESlotStatus(state.index);
                // A failed read-back returns silently, even though the set succeeded.
                if (state.status < 0)
                    return;
                Console.WriteLine("PCIE slot {0} power status: {1}",
                        state.index, state.status);

            }
            else
            {
                // Without -t, only the slot index and the mode are passed.
                if (SetPCIESlotStatus(state.index, (int)opts.PCIEStatus) < 0)
                {
                    Console.WriteLine("Failed to set PCIE slot {0} power status.", state.index);
                    return;
                }

                state.status = GetPCIESlotStatus(state.index);

                if (state.status < 0)
                    return;

                Console.WriteLine("PCIE slot {0} power status: {1}",
                        state.index, state.status);

            }          
        }

        private static void GetModeAction(Options opts)
        {
            Action_Struct state = new Action_Struct();

            state.index = (int)opts.PCIESlotIndex;
            // The read path prints only when the status is zero or more, so a failure produces no
            // output.
            state.status = GetPCIESlotStatus(state.index);
            if (state.status >= 0)
            {
                Console.WriteLine("PCIE slot {0} power status: {1}",
                        state.index, state.status);
            }     
        }

        /// <summary>
        /// Carries the slot index and the last read status between the native calls.
        /// </summary>
        public struct Action_Struct
        {
            public int index;
            public int status;
            public int time;
        }       
    }
}
