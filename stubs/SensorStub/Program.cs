// Stand-in for the laser area scanner (see SensorStub.cs): dotnet run --project stubs/SensorStub -- PORT
using System;
using System.Threading;

int port = args.Length > 0 ? int.Parse(args[0]) : 5000;
using var stub = new SensorStub.SensorStub(port);
stub.Start();
Console.WriteLine($"Scanner stand-in listening on 127.0.0.1:{stub.Port}");
Thread.Sleep(Timeout.Infinite);
