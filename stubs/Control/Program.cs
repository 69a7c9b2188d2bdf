// Stand-in for the outside control program that the service's Start-menu content shortcuts target
// (Assets\Control\valvatec-control.exe start content "<id>"). It knows that command only: it asks the
// running service to start the title through the service's IPC server on 127.0.0.1:3190
// (ILaunchControlProvider.StartContent, as the in-headset launcher does) and prints the service's
// answer. Exit code 0: the title started or ran already; 1: the service answered otherwise; 2: no
// running service answered, or the command line is not that command.
using System;
using SOLBETEC.IPC;
using Zyan.Communication;
using Zyan.Communication.Protocols.Tcp;

namespace Control
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 3 || args[0] != "start" || args[1] != "content")
            {
                Console.Error.WriteLine("Usage: valvatec-control start content <id>");
                return 2;
            }

            try
            {
                using (var connection = new ZyanConnection($"tcpex://127.0.0.1:{Configuration.TcpPortNumber}/{Configuration.HostName}", new TcpDuplexClientProtocolSetup()))
                {
                    var answer = connection.CreateProxy<ILaunchControlProvider>().StartContent(args[2], false);
                    Console.WriteLine(answer);
                    return answer == "Started" || answer == "AlreadyRunning" ? 0 : 1;
                }
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine("The service did not answer: " + exception.Message);
                return 2;
            }
        }
    }
}
