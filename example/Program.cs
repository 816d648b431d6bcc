/*
 * Drives a Statemashine from the command line: it starts logging, calls initialise on the given
 * port, calls ClearPam, queues one SendPAM per slot spec, then calls Start. It then polls until
 * all PAMs finish, prints each slot's state and text, and calls Stop. The exit code is 2 for too
 * few arguments, initialise's nonzero result on failure, and 0 otherwise.
 */
using System;
using System.Linq;
using System.Threading;

namespace SIRTCOM.Example
{
    /// <summary>
    /// Plays the test station program, the COM client of SIRTCOM:
    /// SIRTCOM.Example.exe LOGFILE COMPORT SLOT:ADDRESS:COMMANDHEX[:NEWADDRESS] ...
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            // With exactly two arguments the loops below simply do nothing.
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: SIRTCOM.Example.exe LOGFILE COMPORT SLOT:ADDRESS:COMMANDHEX[:NEWADDRESS] ...");
                return 2;
            }

            Statemashine sm = new Statemashine();
            sm.StartLoggin(args[0]);
            Console.WriteLine("COM version: " + sm.GetCOMVersion());
            Console.WriteLine("DLL version: " + sm.GetDLLVersion());

            // Convert.ToByte throws on a non-numeric port or on one above 255, such as "300".
            int ret = sm.initialise(Convert.ToByte(args[1]));
            if (ret != 0)
            {
                Console.WriteLine("initialise returned " + ret + ": " + sm.GetLastErrorMessage());
                return ret;
            }
            sm.ClearPam();
            sm.OnStateChanged += (sender, e) =>
                Console.WriteLine("event: slot " + e.EinbauplatzNr + ", type " + e.Eventtype + ", address " + e.Adresse);

            // The spec "3:0A:1F:0B" gives slot 3, address 0A, command 1F and new address 0B; with
            // three parts the new address is "", and with fewer than three, p[2] throws.
            string[][] pams = args.Skip(2).Select(a => a.Split(':')).ToArray();
            foreach (string[] p in pams)
            {
                ret = sm.SendPAM(p[1], p[2], p.Length > 3 ? p[3] : "", 0, Convert.ToByte(p[0]), 0, "", "0", false);
                Console.WriteLine("SendPAM slot " + p[0] + " to " + p[1] + ": " + ret);
            }

            sm.Start();
            // There is no timeout, so this waits until AllPAMsAreFinished returns true.
            while (!sm.AllPAMsAreFinished())
            {
                Thread.Sleep(500);
            }

            foreach (string[] p in pams)
            {
                PAM pam = sm.GetPAM(Convert.ToByte(p[0]));
                if (pam == null) continue;
                Console.WriteLine("slot " + p[0] + ": " + pam.State);
                if (pam.Debug != null) Console.Write(pam.Debug.TextData);
                if (pam.Semi != null) Console.Write(pam.Semi.TextData);
            }
            Console.WriteLine("BUP radio addresses: " + sm.GetBUPRadioAdresses());
            sm.Stop();
            return 0;
        }
    }
}
