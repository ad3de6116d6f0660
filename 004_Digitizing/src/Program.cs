using System;
using System.Runtime.InteropServices;
using Ivi.Visa.Interop;

namespace Digitizing;

internal static class Digitize
{
    [STAThread]
    public static void Main()
    {
        FormattedIO488 myDmm;
        var resourceManager = new ResourceManagerClass();
        myDmm = new FormattedIO488Class();

        try
        {
            // Change the below VISA resource string to match your situation
            string myDmmRsrc = "TCPIP0::203.0.113.16";
            // The 2000 ms value is the open timeout only; the session timeout is set next.
            myDmm.IO = (IMessage)resourceManager.Open(myDmmRsrc, AccessMode.NO_LOCK, 2000, "");

            // Set the VISA timeout for 3 seconds (This doesn't apply to measurement(s))
            myDmm.IO.Timeout = 3000;

            // The interface must be cleared prior to communcation
            myDmm.IO.Clear();

            // Setup an interactive session and identify the instrument
            myDmm.WriteString("*RST", true);
            myDmm.WriteString("*IDN?", true);
            // The reset leaves a reply only for *IDN?, so this read returns the identification
            // string.
            var value = myDmm.ReadString();
            Console.WriteLine(value);

            // Configure the instrument for a single DC voltage measurement and
            // disable any features that might cause trigger delays

            myDmm.WriteString("CONF:VOLT:DC 10", true);
            myDmm.WriteString("VOLT:IMP:AUTO OFF", true);
            myDmm.WriteString("SENS:VOLT:DC:ZERO:AUTO OFF", true);

            // Set the integration rate based on 60 Hz power
            myDmm.WriteString("VOLT:NPLC .02", true);
            // Checked after each group of commands so an error is reported close to the group that
            // queued it.
            CheckDMMError(myDmm);

            // Configure the meter's trigger subsystem for immediate triggering
            myDmm.WriteString("TRIG:SOUR IMM", true);
            myDmm.WriteString("TRIG:SLOP POS", true);
            myDmm.WriteString("TRIG:COUN 1", true);
            myDmm.WriteString("TRIG:DEL:AUTO OFF", true);
            myDmm.WriteString("TRIG:DEL 0", true);
            CheckDMMError(myDmm);

            // Configure the meter's sample subsystem
            myDmm.WriteString("SAMP:COUN 10000", true);
            CheckDMMError(myDmm);

            // Set the VISA timeout for 15 seconds (This doesn't apply to measurement(s))
            myDmm.IO.Timeout = 15000;

            // Initiate the meter for the measurement
            myDmm.WriteString("INIT", true);

            // Fetch and display the measurement(s)
            myDmm.WriteString("FETCH?", true);
            // With SAMP:COUN 10000 all readings come back as one comma-separated string, so the 15
            // second timeout must cover the whole sampling run.
            var readings = myDmm.ReadString();
            // One reading per element; 10000 samples give 10000 entries.
            var dataArray = readings.Split(",".ToCharArray());

            foreach (var nextValue in dataArray)
            {
                // A malformed or empty element throws here and ends the listing through the outer
                // catch.
                var val = Convert.ToDouble(nextValue);
                Console.WriteLine(val.ToString());
            }
        }
        catch (Exception excep)
        {
            Console.WriteLine("Error occured: " + excep.Message);
        }
        finally
        {
            // Each cleanup step has its own try so a failure in one, such as Close on an IO that
            // never opened, does not skip the COM releases.
            try
            {
                myDmm.IO.Close();
            }
            catch (Exception)
            {
            }

            try
            {
                Marshal.ReleaseComObject(myDmm);
            }
            catch (Exception)
            {
            }

            try
            {
                Marshal.ReleaseComObject(resourceManager);
            }
            catch (Exception)
            {
            }

            Console.WriteLine("Press any key to continue...");
            // Holds the console open so the output or error stays visible.
            Console.ReadKey();
        }
    }

    // This function checks for system error messages and displays it
    public static void CheckDMMError(FormattedIO488 myDmm)
    {
        // Get error message
        myDmm.WriteString("SYST:ERR?", true);
        var newErr = myDmm.ReadString();

        // If no error is returned, return
        if (newErr.Contains("No error"))
            return;
        // Else throw the error
        string nextErr;
        // Drains the instrument's error queue: each SYST:ERR? pops one entry, so loop until a "No
        // error" reply, then throw everything collected.
        do
        {
            myDmm.WriteString("SYST:ERR?", true);
            nextErr = myDmm.ReadString();

            // If its not another "No no error" then record it
            if (nextErr.Contains("No error") == false)
                newErr = newErr + "\\n" + nextErr;
        } while (nextErr.Contains("No error") == false);

        // Throw error string
        throw new Exception("Exception: Encountered system error(s)\\n" + newErr);
    }
}
