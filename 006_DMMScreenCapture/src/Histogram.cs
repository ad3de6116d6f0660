using System;
using Ivi.Visa.Interop;
using System.Threading;
using System.IO;
using System.Runtime.InteropServices;

namespace DMMScreenCapture
{
    class Histogram
    {
        // MAIN
        static void Main(string[] args)
        {
           
            Histogram myProgram = new Histogram();

            ResourceManager rm = new ResourceManager();
            FormattedIO488 myDmm = new FormattedIO488();
            
            try
            {
                string myAddress = "USB0::0x0957::0x1C07::US00000069::0::INSTR";
                myDmm.IO = (IMessage)rm.Open(myAddress, AccessMode.NO_LOCK, 2000, "");

                // A 500-sample read and the image transfer can take longer than a short timeout
                // allows, so the limit is raised to 10 seconds here.
                myDmm.IO.Timeout = 10000;
                // The device clear drops any pending output so the *IDN? reply is not mixed with
                // stale data.
                myDmm.IO.Clear();
                myDmm.WriteString("*RST", true);
                myDmm.WriteString("*IDN?", true);
                string idn = myDmm.ReadString();
                Console.WriteLine(idn);

                myDmm.WriteString("CONF:VOLT:DC 100, 0.01", true);
                myDmm.WriteString("DISP:VIEW HIST", true);
                myDmm.WriteString("SAMP:COUN 500", true);

                // Take a reading
                myDmm.WriteString("READ?", true);
                // READ? returns all 500 samples as one comma-separated list, so the cast to
                // object[] holds one boxed double per sample.
                object[] val_arr = (object[])myDmm.ReadList(IEEEASCIIType.ASCIIType_Any, ",;");
                foreach (double val in val_arr)
                    Console.WriteLine(val.ToString());

                myProgram.CheckDMMError(myDmm);

                // Transfer screen capture to controller
                myDmm.WriteString("HCOP:SDUM:DATA:FORM PNG", true);
                myDmm.WriteString("HCOP:SDUM:DATA?", true);
                // The screen image comes back as an IEEE 488.2 definite-length block; the flags
                // read it as raw bytes and consume the trailing terminator so the next SYST:ERR?
                // reply is not misread.
                byte[] block = (byte[])myDmm.ReadIEEEBlock(IEEEBinaryType.BinaryType_UI1, false, true);
                myProgram.CheckDMMError(myDmm);

                string fname = "C:\\Temp\\ScreenCapture.png";
                // FileMode.Create replaces an existing capture; the folder must already exist or
                // the open throws and the catch below reports it.
                FileStream fs = File.Open(fname, FileMode.Create);
                fs.Write(block, 0, block.Length);
                fs.Close();

                Console.WriteLine("DMM Display saved at: " + fname);
            }

            catch (Exception ex)
            {
                Console.WriteLine("Error occured: " + ex.Message);
            }

            finally
            {
                // Each cleanup step has its own try so a failure closing the session still lets
                // both COM objects be released.
                try
                {
                    myDmm.IO.Close();
                }

                catch
                {
                }
                try
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(myDmm);
                }

                catch
                {
                }

                try
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(rm);
                }

                catch
                {
                }

                Console.WriteLine("Press any key to continue...");
                Console.ReadKey();
            }

        }  // MAIN

        /**********************************************************************/
        /*
         * CheckDMMError
         * Check the system error register
         *
         * Call this function before making a measurement to ensure that the error
         * register is working and to clear any old errors
         *
         * Reads the error register until "No error" is received,
         * so make sure that everything is set up ok
         *
         * Throws an exception if SYST:ERR? fails or any errors occur
         */

        public void CheckDMMError(FormattedIO488 myDmm)
        {
            myDmm.WriteString("SYST:ERR?", true);
            string SystError = myDmm.ReadString();
            string SystErrorEx = "";

            // The error queue is read until it reports "No error", so every queued entry is
            // drained before the throw and a later check starts from an empty queue.
            if (SystError.Contains("No error"))
                return;

            // Clear out all the error messages before throwing the exception
            do
            {
                myDmm.WriteString("SYST:ERR?", true);
                SystErrorEx = myDmm.ReadString();
                if (!SystErrorEx.Contains("No error"))
                    SystError = SystError + "\n" + SystErrorEx;
            } while (!SystErrorEx.Contains("No error"));

            // The exception carries every drained entry, one per line, with the first entry read
            // before the loop at the top.
            throw new Exception("Exception: Encountered system error(s)\n" + SystError);
        } // CheckDMMError

    }  // Histogram
}  // namespace
