// Stand-in for the account and licence server, which is not part of this repository. It is not
// that server: it answers every request, on every path, with 403 and a JSON error text, and never
// issues a token or a licence. Start it with the URL from the app's ServerSettings.json:
//   dotnet run --project stubs/LicenceServer -- http://127.0.0.1:5080/
using System.Net;
using System.Text;

if (args.Length != 1)
{
    Console.Error.WriteLine("Usage: LicenceServer <url prefix ending in />");
    return 2;
}
using var listener = new HttpListener();
listener.Prefixes.Add(args[0]);
listener.Start();
Console.WriteLine("Listening on " + args[0]);
var refusal = Encoding.UTF8.GetBytes("{\"error\":\"This local stand-in refuses every request: no account or licence server is available.\"}");
while (true)
{
    var context = await listener.GetContextAsync();
    context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
    context.Response.ContentType = "application/json";
    await context.Response.OutputStream.WriteAsync(refusal);
    context.Response.Close();
}
