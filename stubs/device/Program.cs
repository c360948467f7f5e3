// Stand-in for the electric torque tool: `dotnet run --project stubs/device` listens on
// 127.0.0.1:8899 and answers the tool's frames from its own state until it is stopped.
using DeviceStandIn;

var tool = new Tool();
tool.Start();
Console.WriteLine($"torque tool stand-in listening on 127.0.0.1:{Tool.Port} (search on UDP {Tool.SearchPort})");
Thread.Sleep(Timeout.Infinite);
