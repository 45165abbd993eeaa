// Plays the client program: it creates AppServerBridge as COM would create it for the ProgId
// KNmIcpsfBD.KNmIcpsf and calls it as the client program does.
// Usage: ComClient host:port service user password
using System;
using ComBridge;

namespace ComClient
{
    class Program
    {
        static int Main(string[] args)
        {
            AppServerBridge bridge = new AppServerBridge();
            bridge.Set_Appserver(args[0], args[1]);
            object dataOut;
            string error;
            if (bridge.ProgramLogin(new object[] { args[2], args[3] }, out dataOut, out error) == 1)
            {
                Console.WriteLine(error);
                return 1;
            }
            Console.WriteLine("Server date: " + bridge.BuscarFechaServidor());
            string providers = (string)bridge.AS_GetProviderNames();
            Console.WriteLine("Providers: " + providers);
            foreach (string provider in providers.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                int recsOut;
                object parameters = DBNull.Value;
                object ownerData = null;
                object[] rows = (object[])bridge.AS_GetRecords(provider, -1, out recsOut, 0, "", ref parameters, ref ownerData);
                Console.WriteLine(provider + ": " + recsOut + " rows");
                foreach (object[] row in rows)
                    Console.WriteLine("  " + string.Join(" | ", row));
            }
            bridge.Dispose();
            return 0;
        }
    }
}
