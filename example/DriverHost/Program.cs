using System;

namespace DriverHost
{
    public static class Program
    {
        // Reads a command a line from standard input and prints each result on one line.
        public static void Main()
        {
            DriverHost host = new DriverHost(Console.Out);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length > 0)
                {
                    Console.WriteLine(host.Execute(line));
                }
            }
            host.Close();
        }
    }
}
