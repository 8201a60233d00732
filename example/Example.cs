// Plays the COM client's part: logs in to the application server through KEd3teva and prints
// the records of one provider.
// Usage: mono Example.exe HOST PORT USER PROVIDER
namespace Example
{
    using System;
    using System.Runtime.InteropServices;
    using System.Text;
    using KEd3tevaBD;

    public static class Program
    {
        public static int Main(string[] args)
        {
            KEd3teva server = new KEd3teva();
            try
            {
                server.Set_Appserver(args[0], args[1]);
                object dataOut;
                string error;
                if (server.ProgramLogin(new object[] { args[2] }, out dataOut, out error) == 1)
                {
                    Console.WriteLine(error);
                    return 1;
                }
                int recsOut;
                object parameters = DBNull.Value;
                object ownerData = null;
                object packet = server.AS_GetRecords(args[3], -1, out recsOut, 0, null, ref parameters, ref ownerData);
                Console.WriteLine("RecsOut: " + recsOut);
                Console.WriteLine(Encoding.UTF8.GetString((byte[]) packet));
                server.Dispose();
                return 0;
            }
            catch (COMException exception)
            {
                Console.WriteLine(exception.Message);
                return 1;
            }
        }
    }
}
