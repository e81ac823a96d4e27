// Stand-in for the Microsoft Graph calendar service: console start. Arguments: port, JSON data file.
namespace GraphCalendar
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            using var server = new GraphCalendarServer(int.Parse(args[0]), args[1]).Start();
            Console.WriteLine($"Graph calendar stand-in at {server.BaseUrl}; press Enter to stop");
            if (Console.ReadLine() == null)
                Thread.Sleep(Timeout.Infinite);
        }
    }
}
