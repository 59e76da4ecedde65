/*
 * Starts one stand-in server until Enter is pressed: "model PORT" (the model provider's API) or
 * "relay PORT CERT.pfx" (the sync relay, over TLS with the given certificate).
 */
using ChatAIBox.Stubs;

var port = int.Parse(args[1]);
await using var app = args[0] == "relay" ? RelayServer.Start(port, System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadPkcs12FromFile(args[2], null)) : ModelServer.Start(port);
Console.WriteLine($"{args[0]} stub listening on 127.0.0.1:{port}");
Console.ReadLine();
