using System;
using System.Threading;
using System.Runtime.InteropServices;

using Ivi.Visa.Interop;

namespace FastestDCVMeasurements
{
    static class FastDCV
    {
        [STAThread]
        public static void Main()
        {
            ResourceManager rm = new Ivi.Visa.Interop.ResourceManager();
            Ivi.Visa.Interop.FormattedIO488 myDmm = new Ivi.Visa.Interop.FormattedIO488();
            object voltage;
            string instrID;
            double curTemp;
            int numplc;

            try
            {
                string visaAddress = "TCPIP0::203.0.113.16";
                // The open timeout is 2000 ms, and the session is opened without a lock.
                myDmm.IO = (IMessage)rm.Open(visaAddress, AccessMode.NO_LOCK, 2000, "");

                // Set the I/O buffer timeout to 3 seconds
                myDmm.IO.Timeout = 3000;

                // Clear the instrument buffers
                myDmm.IO.Clear();

                // Send IEEE-488 reset command
                myDmm.WriteString("*RST", true);

                // Query instrument ID
                myDmm.WriteString("*IDN?", true);
                instrID = myDmm.ReadString();
                Console.WriteLine(instrID);

                //initialize the DMM for various of voltage measurements
                //configure it to measure volts with a range=1(V)
                //with resolution of 1e-4(V)
                myDmm.WriteString("CONF:VOLT:DC 1, 1e-4", true);

                //setup the integration time to 0.02 power line cycles
                myDmm.WriteString("VOLT:DC:NPLC 0.02", true);

                curTemp = 0.0003333333333333333;
                // curTemp * 1000 is 0.3333 here, which rounds to 0, so numplc is 0 and the later
                // timeout works out to 100 * 0 + 500 = 500 ms.
                numplc = (int)System.Math.Round(curTemp * 1000);

                //turn the autozero off
                myDmm.WriteString("VOLT:DC:ZERO:AUTO OFF", true);
                //turn control zero off
                myDmm.WriteString("VOLT:DC:NULL:STAT OFF", true);

                // The setup commands are checked before the burst is armed, so a rejected setting
                // stops the run before any trigger.
                CheckDMMError(myDmm);

                // set the sample count 100 (100 readings)
                myDmm.WriteString("SAMP:COUN 100", true);

                // set the timeout time according to the integration time
                // and sampling # plus extra 500ms
                myDmm.IO.Timeout = 100 * numplc + 500;

                //selecting bus (software trigger mechanism)
                myDmm.WriteString("TRIG:SOUR BUS", true);

                // put the dmm into the wait-for-trigger state
                myDmm.WriteString("INIT", true);

                // issue a software trigger
                myDmm.WriteString("*TRG", true);

                //remove 100 readings from buffer (only after readings are available)
                myDmm.WriteString("DATA:REM? 100, WAIT", true);
                // ReadList splits the reply on commas or semicolons and returns an array of parsed
                // values, one per reading.
                voltage = myDmm.ReadList(IEEEASCIIType.ASCIIType_Any, ",;");

                foreach (object tempobj in ((System.Array)voltage))
                {
                    curTemp = System.Convert.ToDouble(tempobj);
                    Console.WriteLine(curTemp.ToString());
                }

                // check for errors
                CheckDMMError(myDmm);
            }
            catch (Exception myException)
            {
                Console.WriteLine("Error occured: " + myException.Message);
            }
            finally
            {
                // Close the session
                try
                {
                    // Each cleanup step has its own try block, so a failure in one step never
                    // prevents the later releases or the closing prompt.
                    myDmm.IO.Close();
                }
                catch (Exception excep)
                {
                    //Ignore
                }

                // Release com object handle.
                try
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(myDmm);
                }
                catch (Exception excep)
                {
                    //Ignore
                }

                try
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(rm);
                }
                catch (Exception excep)
                {
                    //Ignore
                }

                Console.WriteLine("Press any key to continue...");
                Console.ReadKey();
            }
        }

        /// <summary>
        /// This throws only when the first query does not report "No error", and the thrown message
        /// lists every drained error.
        /// </summary>
        public static void CheckDMMError(Ivi.Visa.Interop.FormattedIO488 myDmm)
        {

            myDmm.WriteString("SYST:ERR?", true);
            string error_msg = myDmm.ReadString();
            // An empty queue answers with a message containing "No error", so a first clean answer
            // ends the check without further queries.
            if (error_msg.Contains("No error")) { return; }

            string temp_str = "";
            // Each SYST:ERR? query removes one entry from the queue, so the loop keeps asking
            // until the queue reports empty and collects every queued message.
            do
            {
                myDmm.WriteString("SYST:ERR?", true);
                temp_str = myDmm.ReadString();
                if (!temp_str.Contains("No error")) error_msg = error_msg + "\\n" + temp_str;

            } while (!temp_str.Contains("No error"));


            // Throwing here sends control to the catch in Main, which prints the collected
            // messages, and the finally block still closes the session.
            throw new Exception("Exception: Encountered system error(s)\\n" + error_msg);

        }




    }



}
