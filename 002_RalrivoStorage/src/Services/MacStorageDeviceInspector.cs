namespace Ralrivo.Storage.Services;

internal static class MacStorageDeviceInspector
{
    public static MacStorageProbe? TryInspect(string rootPath) => throw new NotImplementedException();
}
