/*
 * Immutable record of one temporary network change; value equality lets a card spot duplicates.
 */
using System.Net;

namespace DeviceUtility.App.Platform;

public sealed record TemporaryNetworkConfiguration(
    IPAddress DeviceAddress,
    IPAddress? LocalAddress,
    int PrefixLength,
    int InterfaceIndex,
    uint AddressContext,
    bool HasHostRoute);
