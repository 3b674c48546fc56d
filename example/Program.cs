using Talneren.DemoData.DataActualization;
using Terrasoft.Core;

namespace Talneren.DemoData.Example
{
    public static class Program
    {
        // Does the host platform's part: a UserConnection from the connection string given as the
        // argument, then Start().
        public static void Main(string[] args)
        {
            var userConnection = new UserConnection(args[0]);
            new DataActualizationService(userConnection).Start();
        }
    }
}
