/*
 * Opens a VISA session to a digital multimeter, resets it and prints its identity, then takes one
 * reading of each of eight functions in turn: DC and AC voltage, DC and AC current, 2- and 4-wire
 * resistance, frequency and thermistor temperature. Every reading follows the same pattern: a CONF
 * command, sometimes a bandwidth or range setting, then READ? and a ReadString. After each
 * reading, CheckDMMError drains the instrument's error queue and throws if it found any error. Any
 * exception ends the sequence and is printed, and the finally block always closes the session and
 * releases both COM objects.
 */
using System;
using Ivi.Visa.Interop;

namespace CsharpExample
{
    class FunctionsExample
    {
        [STAThread]
        static void Main(string[] args)
        {
            // The instance exists only so that the instance method CheckDMMError can be called
            // from static Main.
            FunctionsExample fe = new FunctionsExample();

            ResourceManager myRm = new ResourceManagerClass();
            FormattedIO488 myDmm = new FormattedIO488Class();

            try
            {
                // connect to the meter
                string dmmVisaAddr = "USB0::0x0957::0x1C07::US00000069::0::INSTR";

                // Open a session to the DMM.
                myDmm.IO = (IMessage)myRm.Open(dmmVisaAddr, AccessMode.NO_LOCK, 2000, "");
                // This 3000 ms timeout applies to every later read, so a READ? that takes longer
                // throws and skips all remaining readings.
                myDmm.IO.Timeout = 3000;
                // Clearing before *RST keeps a stale reply in the output buffer from being read as
                // the answer to *IDN?.
                myDmm.IO.Clear();
                myDmm.WriteString("*RST", true);

                // Query the instrument's ID
                myDmm.WriteString("*IDN?", true);
                string ret = myDmm.ReadString();
                Console.WriteLine(ret);                

                // Query VDC
                myDmm.WriteString("CONF:VOLT:DC 100, 0.0001", true);
                myDmm.WriteString("READ?", true);
                string DCVresult = myDmm.ReadString();
                Console.WriteLine("DCV Reading = " + DCVresult);
                // Checking after each reading reports an error right after the step that caused
                // it, and the throw stops the later readings.
                fe.CheckDMMError(myDmm);

                // Query VAC
                myDmm.WriteString("CONF:VOLT:AC 100, 0.0001", true);
                myDmm.WriteString("VOLT:AC:BAND 20", true);
                myDmm.WriteString("READ?", true);
                string ACVresult = myDmm.ReadString();
                Console.WriteLine("ACV Reading = " + ACVresult);
                fe.CheckDMMError(myDmm);

                // Query IDC
                myDmm.WriteString("CONF:CURR:DC 10, 0.0001", true);
                myDmm.WriteString("READ?", true);
                string DCIresult = myDmm.ReadString();
                Console.WriteLine("DCI Reading = " + DCIresult);
                fe.CheckDMMError(myDmm);

                // Query IAC
                myDmm.WriteString("CONF:CURR:AC .01, 0.0001", true);
                myDmm.WriteString("CURR:AC:BAND 200", true);
                myDmm.WriteString("READ?", true);
                string ACIresult = myDmm.ReadString();
                Console.WriteLine("ACI Reading = " + ACIresult);
                fe.CheckDMMError(myDmm);

                // Query 2-wire resistance
                myDmm.WriteString("CONF:RES 100, 0.0001", true);
                myDmm.WriteString("READ?", true);
                string Resresult = myDmm.ReadString();
                Console.WriteLine("2 Wire Resistance Reading = " + Resresult);
                fe.CheckDMMError(myDmm);

                // Query 4-wire resistance
                myDmm.WriteString("CONF:FRES", true);
                myDmm.WriteString("READ?", true);
                string FResresult = myDmm.ReadString();
                Console.WriteLine("4 Wire Resistance Reading = " + FResresult);
                fe.CheckDMMError(myDmm);

                // Query frequency
                myDmm.WriteString("CONF:FREQ 200, MAX", true);
                myDmm.WriteString("FREQ:VOLT:RANG  100", true);
                myDmm.WriteString("READ?", true);
                string Freqresult = myDmm.ReadString();
                Console.WriteLine("Freq Reading = " + Freqresult);
                fe.CheckDMMError(myDmm);

                // Query thermistor temperature
                myDmm.WriteString("CONF:Temp THER, 5000", true);
                myDmm.WriteString("READ?", true);
                string Tempresult = myDmm.ReadString();
                Console.WriteLine("Temperature Reading = " + Tempresult);
                fe.CheckDMMError(myDmm);
            }
            catch (Exception oEx)
            {
                // When CheckDMMError threw, this message contains every drained error entry, each
                // on its own line.
                Console.WriteLine("Error occured: " + oEx.Message);
            }
            finally
            {
                // Each cleanup step has its own empty catch, so if one fails the others still run.
                // For example, if Open threw, IO was never assigned and Close fails.
                try { myDmm.IO.Close(); }
                catch { }
                try { System.Runtime.InteropServices.Marshal.ReleaseComObject(myDmm); }
                catch { }
                try { System.Runtime.InteropServices.Marshal.ReleaseComObject(myRm); }
                catch { }

                Console.WriteLine("Press any key to continue...");
                Console.ReadKey();
            }

        }

        /// <summary>
        /// Sends SYST:ERR? once, and a reply containing "No error" means the queue is empty.
        /// Otherwise it keeps querying and appends each further entry until a reply contains "No
        /// error", then throws with all the entries. For example, with two queued errors A and B,
        /// the first query returns A and the loop reads B and then "No error", so the message ends
        /// with "A\nB".
        /// </summary>
        public void CheckDMMError(FormattedIO488 myDmm)
        {
            myDmm.WriteString("SYST:ERR?", true);
            string resp = myDmm.ReadString();

            // The match is case-sensitive, so a reply that spells it differently counts as an
            // error.
            if (resp.Contains("No error"))
            {
                return;
            }
            else
            {
                string exception = resp;
                string repeat = "";
                do
                {
                    myDmm.WriteString("SYST:ERR?", true);
                    repeat = myDmm.ReadString();
                    if (!repeat.Contains("No error"))
                        exception += "\n" + repeat;
                } while (!repeat.Contains("No error"));
                throw new Exception("Exception: Encountered system error(s)\n" + exception);
            }                           

        }
    }
}
