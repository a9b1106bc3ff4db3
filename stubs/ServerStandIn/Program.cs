// Stands in for the pelvaRia Server, which is not on these machines. It connects to an agent over
// HTTPS, accepting it only when the agent certificate's thumbprint is the one given, sends one
// request read as protobuf JSON from a file, with the given server thumbprint, to the named rpc,
// and prints the agent's answer as JSON, or the gRPC status when the call fails.
//
// dotnet run --project stubs/ServerStandIn -- <agent url> <agent thumbprint> <server thumbprint> <rpc> <request.json>
using Google.Protobuf;
using Grpc.Core;
using Grpc.Net.Client;
using lorneZa.AgentService;

if (args.Length != 5)
{
    Console.Error.WriteLine("usage: ServerStandIn <agent url> <agent thumbprint> <server thumbprint> <rpc> <request.json>");
    return 2;
}

var agentThumbprint = args[1];
var serverThumbprint = args[2];
var requestJson = File.ReadAllText(args[4]);

var handler = new SocketsHttpHandler();
handler.SslOptions.RemoteCertificateValidationCallback = (_, certificate, _, _) =>
    certificate != null && certificate.GetCertHashString().Equals(agentThumbprint, StringComparison.OrdinalIgnoreCase);

using var channel = GrpcChannel.ForAddress(args[0], new GrpcChannelOptions { HttpHandler = handler });
var client = new Agent.AgentClient(channel);

T Read<T>() where T : IMessage<T>, new()
{
    var request = JsonParser.Default.Parse<T>(requestJson);
    request.Descriptor.FindFieldByName("thumbprint").Accessor.SetValue(request, serverThumbprint);
    return request;
}

try
{
    IMessage response = args[3] switch
    {
        "UploadPackage" => await client.UploadPackageAsync(Read<UploadPackageRequest>()),
        "VariableSubstitution" => await client.VariableSubstitutionAsync(Read<VariableSubstitutionRequest>()),
        "ConfigTransform" => await client.ConfigTransformAsync(Read<ConfigTransformRequest>()),
        "SetIISProperties" => await client.SetIISPropertiesAsync(Read<SetIISPropertiesRequest>()),
        "ExecutePowerShellScript" => await client.ExecutePowerShellScriptAsync(Read<ExecutePowerShellScriptRequest>()),
        "InstallCertificate" => await client.InstallCertificateAsync(Read<InstallCertificateRequest>()),
        "ExecuteHttpRequest" => await client.ExecuteHttpRequestAsync(Read<ExecuteHttpRequestRequest>()),
        _ => throw new ArgumentException("Unknown rpc: " + args[3])
    };

    var formatter = new JsonFormatter(JsonFormatter.Settings.Default.WithFormatDefaultValues(true).WithPreserveProtoFieldNames(true));
    Console.WriteLine(formatter.Format(response));
    return 0;
}
catch (RpcException ex)
{
    Console.WriteLine($"gRPC status {ex.StatusCode}: {ex.Status.Detail}");
    return 1;
}
