// The device runner: dotnet run --project stubs/Device -- [--data DIR] [--port N] [--offline]
// Starts the stub servers on http://127.0.0.1:N (not with --offline), points the app's
// RegistrationServer preference there, starts FaceLog and carries out a command a line.
using System;
using System.IO;
using Server;

namespace Device
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string szData = "facelog-data";
            int nPort = 5080;
            bool bOffline = false;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--data" && i + 1 < args.Length)
                    szData = args[++i];
                else if (args[i] == "--port" && i + 1 < args.Length)
                    nPort = int.Parse(args[++i]);
                else if (args[i] == "--offline")
                    bOffline = true;
            }
            Directory.CreateDirectory(szData);
            using (var servers = bOffline ? null : new StubServers(nPort, Path.Combine(szData, "clockings.txt")))
            {
                var phone = new Phone(szData, Console.Out);
                phone.Start(("RegistrationServer", "http://127.0.0.1:" + nPort));
                string szLine;
                while ((szLine = Console.ReadLine()) != null && phone.Execute(szLine))
                {
                }
                phone.Stop();
            }
            return 0;
        }
    }
}
