using System;
using System.Linq;

namespace BE.Example
{
    /// <summary>
    /// Example.exe HOST TEXT... connects to HOST, sends each TEXT and prints the reply.
    /// Example.exe udp runs the multicast counter sender.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: Example.exe HOST TEXT... | Example.exe udp");
                return;
            }
            WifiConnection connection = new WifiConnection();
            if (args[0] == "udp")
            {
                connection.udpSender();
                return;
            }
            Console.WriteLine(connection.Connect(args[0]).Message);
            foreach (string text in args.Skip(1))
            {
                Console.WriteLine(connection.Send(text).Message);
                Console.WriteLine(connection.Receive(null).Message);
            }
            connection.Close();
            Console.WriteLine(connection.Disconnect());
        }
    }
}
