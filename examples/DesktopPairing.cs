#:project ../003_Telreria/src/Telreria/Telreria.csproj
// Does the desktop's part of pairing a phone, which the desktop (WPF) cannot do on this machine:
// registers a tech with the central host, leaves the tech's keys for the phone under a one-time
// name and key, and prints the text of the QR code the desktop would show.
// Usage: dotnet run DesktopPairing.cs -- HOST CLIENTGUID TECHNAME
using RESTData;
using Telreria;
using Telreria.TechClient;

string host = args[0], clientGuid = args[1], name = args[2];
Consts.CentralHostAddress = host;
var rsa = new RSA();
rsa.CreateKey(2048);
var ch = new CentralHost(clientGuid, rsa.PublicKey);
var registered = ch.tech.PostKeyInfo(rsa.PublicKey, name, "First", "Last", name + "@example.com", "");
if (!registered.Success)
{
    Console.Error.WriteLine($"Registering {name} failed: {registered.Message}");
    return 1;
}
var keys = new KeysAES { IsVault = true, ClientGuid = clientGuid, TechName = name, FirstName = "First", LastName = "Last", Email = name + "@example.com" };
keys.AddKey(rsa, "Tech", "");
// The desktop's own producer, as its mobile setup screen calls it.
MobileShareRequestKey? key = ch.PutMobileShare(keys);
if (key == null)
{
    Console.Error.WriteLine("Leaving the keys failed.");
    return 1;
}
Console.WriteLine(JSON.Serialize(key));
return 0;
