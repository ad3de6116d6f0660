using System;
using System.Collections.Generic;
using Ivi.Visa.Interop;

namespace MaximumAccuracy
{
    class MaxRes
    {
        static void Main(string[] args)
        {
            MaxRes myDmmApp = new MaxRes();
            ResourceManager grm = new ResourceManager();
            FormattedIO488 myDmm = new FormattedIO488();

            try
            {
                // VISA resource string for a USB-TMC instrument; Open fails if no resource with
                // this exact string is present.
                String InstrumentAddress = "USB0::0x0957::0x1C07::US00000069::0::INSTR";

                // NO_LOCK leaves the session unlocked; 5000 is the open timeout in milliseconds.
                myDmm.IO = (IMessage)grm.Open(InstrumentAddress, AccessMode.NO_LOCK, 5000, "");
                // One reading at NPLC 100 with auto zero on takes over 3 s, so reads wait up to
                // 10000 ms.
                myDmm.IO.Timeout = 10000;

                // Clear Error Queue and reset DMM: 
                myDmm.IO.Clear();
                // Sent after the device clear so the reset lands on an idle interface.
                myDmm.WriteString("*RST", true);

                //Send an *IDN? string to the DMM:
                myDmm.WriteString("*IDN?", true);

                //Read back and display the result: 
                String ReadIdnString = myDmm.ReadString();
                Console.WriteLine(ReadIdnString);

                // Configure the DMM for DC voltage measurements: 
                myDmm.WriteString("CONF:VOLT:DC 100, 0.01", true);

                // Configure the DMM to have maximum accuracy:
                myDmm.WriteString("VOLT:DC:NPLC 100", true);
                // The second RES command overrides this one, so only .00003 stays in effect.
                myDmm.WriteString("VOLT:DC:RES .0003", true);
                myDmm.WriteString("VOLT:DC:RES .00003", true);
                myDmm.WriteString("VOLT:DC:ZERO:AUTO ON", true);

                // Read back the measured voltage value: 
                myDmm.WriteString("READ?", true);
                // READ? triggers a measurement and returns it; with NPLC 100 and auto zero on, the
                // reply can be slow.
                Console.WriteLine(((double)myDmm.ReadNumber(IEEEASCIIType.ASCIIType_Any, true)).ToString());

                // Check for Dmm errors: 
                myDmmApp.CheckDMMError(myDmm);
            }
            catch (Exception e)
            {
                Console.WriteLine("Error occured: " + e.Message);
            }
            finally
            {
                // Each cleanup step has its own try so one failure does not skip the others; IO
                // may never have been set if Open threw.
                try
                {
                    myDmm.IO.Close();
                }
                catch { }
                try
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(myDmm);
                }
                catch { }
                try
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(grm);
                }
                catch { }

                //Pause before exiting: 
                Console.WriteLine("Press any key to continue...");
                Console.ReadKey();
            }
        }

        public void CheckDMMError(FormattedIO488 myDmm)
        {
            myDmm.WriteString("SYST:ERR?", true);

            String strErrVal = myDmm.ReadString();

            // The first SYST:ERR? reply is kept, and the queue is then drained until it reports no
            // error.
            if (!(strErrVal.Contains("No error")))
            {
                String strCompleteErr = "";
                do
                {
                    myDmm.WriteString("SYST:ERR?", true);
                    strCompleteErr = myDmm.ReadString();
                    if (!(strCompleteErr.Contains("No error")))
                        strErrVal = strErrVal + '\n' + strCompleteErr;
                }
                while (!(strCompleteErr.Contains("No error")));
                // Thrown only when at least one error was queued; Main's catch prints it.
                throw new Exception("Exception: Encountered system error(s)\n" + strErrVal);
            }
            // If no error, return.
        }
    }
}
