/*
 * Records that carry one decoded discovery packet and the catalog entry it matched; the parser
 * fills the first and ProductCatalog creates the second.
 */
using System.Net;

namespace Zenronor.Devices.Discovery;

public sealed record ParsedBroadcast(
    IPAddress SourceAddress,
    DateTimeOffset ReceivedAt,
    string RawText,
    IReadOnlyList<(IPAddress Address, int PrefixLength)> AdvertisedAddresses,
    string Serial,
    string AssemblySerial,
    IReadOnlyDictionary<string, string> Data);

public sealed record ProductMatch(string Code, string Name, bool HasWebInterface);
