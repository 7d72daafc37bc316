/*
 * Sends workflow commands through HootHootLauncher to the program at StandIns.HootHoot. One test
 * sends a proxy command and a smart-edit command, then reads the log lines back as JSON in the
 * order sent. The other names a file that does not exist and expects the refusal text inside an
 * InvalidOperationException, with no log file created. xUnit makes a new instance per test, so the
 * constructor points the log variable at that test's own temp folder.
 */
using System.Text.Json.Nodes;
using Ralrivo.Storage.Integration;

namespace Ralrivo.Tests;

/// <summary>
/// Workflow commands handed to the HootHoot stand-in (stubs/HootHoot), which logs what it accepts
/// to RALRIVO_HOOTHOOT_STANDIN_LOG.
/// </summary>
public sealed class HootHootLauncherTests : IDisposable
{
    private readonly TempFolder _temp = new();
    private readonly HootHootLauncher _launcher = new(StandIns.HootHoot, TimeSpan.FromSeconds(30));

    public HootHootLauncherTests() => Environment.SetEnvironmentVariable("RALRIVO_HOOTHOOT_STANDIN_LOG", Log);

    private string Log => _temp.Combine("hoothoot.log");

    public void Dispose() => _temp.Dispose();

    [Fact]
    public async Task LaunchWorkflowAsync_ReturnsOnceHootHootAcceptedProxyAndSmartEditCommands()
    {
        var clip = TestMedia.WriteFile(_temp.Combine("clip.mp4"), "video");

        await _launcher.LaunchWorkflowAsync(new HootHootCreateProxyCommand
        {
            MediaPath = clip,
            Codec = HootHootProxyCodec.ProResProxy,
            Resolution = HootHootProxyResolution.Height720,
            StorageLocation = HootHootProxyStorageLocation.DaVinciResolve
        });
        await _launcher.LaunchWorkflowAsync(new HootHootCreateSmartEditCommand { MediaPath = clip });

        // Each log line is one JSON object; the proxy-only fields are read with ?. so they come
        // back null for the smart-edit command, where they are absent or null.
        var received = File.ReadAllLines(Log).Select(line => JsonNode.Parse(line)!).ToArray();
        // Enum values are expected as their names, such as ProResProxy and Height720, not as
        // numbers.
        Assert.Equal(
            [("createProxy", clip, "ProResProxy", "Height720", "DaVinciResolve"), ("createSmartEdit", clip, null, null, null)],
            received.Select(command => (
                command["kind"]!.GetValue<string>(),
                command["mediaPath"]!.GetValue<string>(),
                command["codec"]?.GetValue<string>(),
                command["resolution"]?.GetValue<string>(),
                command["storageLocation"]?.GetValue<string>())));
    }

    [Fact]
    public async Task LaunchWorkflowAsync_ThrowsHootHootsReasonWhenItRefusesTheCommand()
    {
        var missing = _temp.Combine("gone.mp4");

        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => _launcher.LaunchWorkflowAsync(new HootHootCreateSmartEditCommand { MediaPath = missing }));

        // The launcher prefixes the program's own message, which quotes the media path.
        Assert.Equal($"HootHoot refused the command: Cannot read the media \"{missing}\".", error.Message);
        // A refused command leaves no log file, so only accepted commands are ever written.
        Assert.False(File.Exists(Log));
    }
}
