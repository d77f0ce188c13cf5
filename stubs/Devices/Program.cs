// Starts one device stand-in on 127.0.0.1:  dotnet run --project stubs/Devices -- <device>
using Rendanor.Stubs.Devices;

string device = args.Length > 0 ? args[0].ToLowerInvariant() : "";
IDisposable running = device switch
{
    "messy" => new MesSyDevice(),
    "canny" => new CannyDevice(),
    "cmm4" => new Cmm4Device(Cmm4Device.DefaultCommandPort, Cmm4Device.DefaultStreamingPort),
    "bridge" => new EthernetCanBridge(),
    "multiswd" when args.Length > 1 => new MultiSwdAdapter(args[1]),
    "tinyboot" => new TinyBootServer(args.Length > 2 ? args[2] : "TEST", args.Length > 1 ? int.Parse(args[1]) : 55111),
    _ => null,
};
if (running == null)
{
    Console.Error.WriteLine("usage: Devices <messy|canny|cmm4|bridge|multiswd PSEUDO-TERMINAL|tinyboot [port [module id]]>");
    return 2;
}
if (running is Cmm4Device cmm4)
{
    new Thread(() => { while (true) { cmm4.SendIdentification(Cmm4Device.IdentificationPort); Thread.Sleep(1000); } }) { IsBackground = true }.Start();
}
Console.WriteLine($"{device} stand-in listening on 127.0.0.1; Ctrl+C stops it.");
Thread.Sleep(Timeout.Infinite);
return 0;
