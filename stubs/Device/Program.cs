// The device runner: dotnet run --project stubs/Device -- [--data DIR]
using System;

namespace Device
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string szData = "facelog-data";
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--data" && i + 1 < args.Length)
                    szData = args[++i];
            }
            var phone = new Phone(szData, Console.Out);
            phone.Start();
            string szLine;
            while ((szLine = Console.ReadLine()) != null && phone.Execute(szLine))
            {
            }
            phone.Stop();
            return 0;
        }
    }
}
