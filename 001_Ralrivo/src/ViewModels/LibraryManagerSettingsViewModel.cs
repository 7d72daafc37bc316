/*
 * Three immutable records each pair a display name with a proxy storage location, resolution or
 * codec value.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ralrivo.Storage.Integration;

namespace Ralrivo.ViewModels;

/// <summary>
/// Being records, two options with the same name and value compare equal.
/// </summary>
public sealed record ProxyStorageLocationOption(string DisplayName, HootHootProxyStorageLocation Value);

public sealed record ProxyResolutionOption(string DisplayName, HootHootProxyResolution Value);

public sealed record ProxyCodecOption(string DisplayName, HootHootProxyCodec Value);
