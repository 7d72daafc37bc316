// Stand-in for HootHoot, the video program that makes proxies and smart edits. Started by Ralrivo's
// HootHootLauncher with a workflow command (RALRIVO_WORKFLOW_COMMAND, answered on the loopback
// address RALRIVO_WORKFLOW_ACCEPT with the nonce RALRIVO_WORKFLOW_NONCE; see HootHootLauncher.cs),
// it accepts a command it can read, a "createProxy" or "createSmartEdit" for a media file or a
// folder of imported media (what Ralrivo's workflow queue hands over) that exists, and appends it as received to its log (RALRIVO_HOOTHOOT_STANDIN_LOG, or
// hoothoot-standin.log beside itself); any other command it refuses with the reason. It makes no
// proxies or edits. Started without a command it does nothing, as HootHoot would just open.
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;

var command = Environment.GetEnvironmentVariable("RALRIVO_WORKFLOW_COMMAND");
var accept = Environment.GetEnvironmentVariable("RALRIVO_WORKFLOW_ACCEPT");
if (string.IsNullOrEmpty(command) || string.IsNullOrEmpty(accept))
{
    return 0;
}

var reason = Check(command);
if (reason is null)
{
    var log = Environment.GetEnvironmentVariable("RALRIVO_HOOTHOOT_STANDIN_LOG") is { Length: > 0 } configured
        ? configured
        : Path.Combine(AppContext.BaseDirectory, "hoothoot-standin.log");
    File.AppendAllLines(log, [command]);
}

var separator = accept.LastIndexOf(':');
using var client = new TcpClient();
client.Connect(accept[..separator], int.Parse(accept[(separator + 1)..]));
using var writer = new StreamWriter(client.GetStream());
writer.WriteLine(new JsonObject
{
    ["nonce"] = Environment.GetEnvironmentVariable("RALRIVO_WORKFLOW_NONCE"),
    ["accepted"] = reason is null,
    ["reason"] = reason
}.ToJsonString());
return 0;

// Null when the command can be carried out, otherwise why not.
static string? Check(string command)
{
    JsonNode? node;
    try
    {
        node = JsonNode.Parse(command);
    }
    catch (JsonException exception)
    {
        return $"The command is not JSON: {exception.Message}";
    }

    var kind = node?["kind"]?.GetValue<string>();
    if (kind is not ("createProxy" or "createSmartEdit"))
    {
        return $"Unknown workflow \"{kind}\".";
    }

    var media = node!["mediaPath"]?.GetValue<string>();
    return string.IsNullOrEmpty(media) || !(File.Exists(media) || Directory.Exists(media))
        ? $"Cannot read the media \"{media}\"."
        : null;
}
