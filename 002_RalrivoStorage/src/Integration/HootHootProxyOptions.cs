/*
 * Choices for a proxy's codec, output size and storage convention. The values are explicit
 * integers, so reordering members keeps each number unchanged.
 */
namespace Ralrivo.Storage.Integration;

public enum HootHootProxyCodec
{
    Auto = 0,
    H264 = 1,
    ProResProxy = 2,
    DnxHrLb = 3
}

public enum HootHootProxyResolution
{
    Height540 = 0,
    Height720 = 1,
    Height1080 = 2,
    Half = 3,
    Quarter = 4,
    Eighth = 5,
    Original = 6
}

public enum HootHootProxyStorageLocation
{
    PremierePro = 0,
    DaVinciResolve = 1
}
