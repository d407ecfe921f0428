// Stand-in for the BelvoVio cloud: one small ASP.NET Core app on 127.0.0.1 over HTTPS, with its own
// CA, serving the cloud routes the server calls from its own state (no canned replies).
//   serve [--state DIR] [--urls https://127.0.0.1:8443] [--sales DIR] [--releases DIR]   run the cloud (sales: one folder per sale)
//   ca [--state DIR]                                       create the CA once and print its PEM path
//   keys [--state DIR]                                     create the update signing keys once and print the build's -p: properties
using BelvoVio.Cloud;

var command = args.FirstOrDefault() ?? "serve";
string Option(string name, string fallback)
{
    var at = Array.IndexOf(args, name);
    return at >= 0 && at + 1 < args.Length ? args[at + 1] : fallback;
}
var state = Option("--state", CloudApp.DefaultStateDirectory);
switch (command)
{
    case "ca":
        Console.WriteLine(CloudCa.Open(state).CertificatePath);
        return 0;
    case "keys":
        Console.WriteLine(SigningKeys.BuildProperties(state));
        return 0;
    case "serve":
        var app = CloudApp.Build(state, Option("--urls", CloudApp.DefaultUrl), Option("--sales", Path.Combine(state, "sales")),
            Option("--releases", Path.Combine(state, "releases")));
        await app.RunAsync();
        return 0;
    default:
        Console.Error.WriteLine("usage: serve|ca|keys [--state DIR] [--urls URL] [--sales DIR] [--releases DIR]");
        return 2;
}
