// Stand-in web server for the system checks. Arguments: the folder to serve and the port.
using System.Threading;

using (new StubWebServer(args[0], int.Parse(args[1])))
    Thread.Sleep(Timeout.Infinite);
