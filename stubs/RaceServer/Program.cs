// Stand-in for the race hub: command line entry. Serves the sample races (or --races <file>) and
// signs in --user <name> on the sign-in page, until killed.
using RaceServer;

string? Arg(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();
using var hub = new RaceHub(Arg("--races") ?? RaceHub.SampleRaces, Arg("--user") ?? "racer");
Console.WriteLine($"Race hub API at {RaceHub.ApiUrl}, sign-in page at {RaceHub.WebUrl}");
await Task.Delay(Timeout.Infinite);
