// Runs the system checks as the client program's system test screen does.
// Argument: the LAC server's 4D SOAP address, e.g. http://127.0.0.1:8642/4DSOAP/
using System;
using System.Threading;
using Leap.Timesheet.SystemTest;

SystemTestHelper Helper = new SystemTestHelper();
SystemTestHelper.LACServerIP = args.Length > 0 ? args[0] : string.Empty;

CountdownEvent Reported = new CountdownEvent(Helper.ListOfTest.Count);
foreach (SystemTest Test in Helper.ListOfTest)
{
    Test.NotifyCompletion = delegate { Reported.Signal(); };
    Test.Start();
}
Reported.Wait();

foreach (SystemTest Test in Helper.ListOfTest)
{
    Console.WriteLine("{0} {1} {2} {3} ({4} ms)", Test.TestId, Test.TestDescription, Test.TestResult,
        Test.ErrorMessage, (Test.TestStopTime - Test.TestStartTime).TotalMilliseconds);
}
