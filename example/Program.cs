/*
 * Turns a command line into one of three jobs on Address: set, restart or clear. An exception
 * prints its message and exits with 1. Arguments that match no job print the usage and also exit
 * with 1.
 */
using System;

namespace DALRITRO.AddressManagement.Example
{
    /// <summary>
    /// Runs the jobs of the library as the installer and the admin panel call them.
    /// </summary>
    public class Program
    {
        private const string Usage = "Usage: Example set <servicePath> <webPort> <serviceAddress> <servicePort> <http|https> [install] | restart | clear";

        public static int Main(string[] args)
        {
            try
            {
                if (args.Length >= 6 && args[0] == "set")
                {
                    Address address = new Address(args[1], int.Parse(args[2]), args[3], int.Parse(args[4]), args[5] == "https");
                    string errorMessage;
                    // A seventh argument equal to install picks the install mode. A port that
                    // int.Parse rejects ends in the catch.
                    bool result = address.SetServiceAddressOnServer(args.Length > 6 && args[6] == "install", out errorMessage);
                    Console.WriteLine(result);
                    Console.WriteLine(errorMessage);
                    // Exits with 0 even when result is false, so the outcome shows only in the two
                    // printed lines.
                    return 0;
                }
                if (args.Length == 1 && args[0] == "restart")
                {
                    Address.RestartService();
                    return 0;
                }
                if (args.Length == 1 && args[0] == "clear")
                {
                    new Address(string.Empty, 0, string.Empty, 0, false).ClearConsole();
                    return 0;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }

            Console.WriteLine(Usage);
            return 1;
        }
    }
}
