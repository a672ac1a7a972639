/*
 * Runs NorleRen when the first argument is "web" and MediaServer otherwise: loads it, starts it,
 * waits in KeyWait, then stops and disposes it.
 */
namespace norleRen
{
    public class Program
    {
        public static void Main(string[] args)
        {
            using (var server = args.Length > 0 && args[0] == "web" ? new NorleRen() : new MediaServer())
            {
                server.Load();
                server.Start();
                server.KeyWait();
                server.Stop();
            }
        }
    }
}
