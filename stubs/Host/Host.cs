// Stand-in for the main program, a host we don't have. It does the two things EvviZa needs of it:
//   Host.exe config FILE TAG VALUE [TAG VALUE ...]
//       writes EvviZa's configuration file with the project's own DataStore and CryptoEngine:
//       records of [int 1][tag][value], encrypted strings, closed by [int 0];
//   laid in EvviZa's folder under the name hWeFKYstcJ8= and started by EvviZa (no arguments),
//       it records that start in hWeFKYstcJ8=.started beside itself.
using System;
using System.IO;
using App.Support;
using EvviZa;

namespace Host
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                string exe = System.Reflection.Assembly.GetExecutingAssembly().Location;
                File.AppendAllText(exe + ".started", "started in " + Environment.CurrentDirectory + Environment.NewLine);
                return 0;
            }
            if (args[0] != "config" || args.Length % 2 != 0)
            {
                Console.Error.WriteLine("usage: Host.exe config FILE TAG VALUE [TAG VALUE ...]");
                return 2;
            }
            DataStore store = new DataStore(args[1], DataStore.StorageType.DataStorage);
            store.SetVec(Common.BuildTokenA(), Common.BuildTokenB(), true);
            if (!store.Create(true))
            {
                Console.Error.WriteLine(store.ErrorMessage);
                return 1;
            }
            for (int i = 2; i < args.Length; i += 2)
            {
                store.WriteInteger(1);
                store.WriteEString(args[i]);
                store.WriteEString(args[i + 1]);
            }
            store.WriteInteger(0);
            store.Close();
            return 0;
        }
    }
}
