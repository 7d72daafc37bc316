namespace Ralrivo.Storage.Services;

public static class NetworkPathDetector
{
    public static bool IsNetworkPath(string path) => throw new NotImplementedException();
}
