/*
 * Stand-in for Windows' IP Helper API (iphlpapi.dll) on Linux, built as libiphlpapi.so so that
 * .NET loads it for the app's WindowsIpHelper. It has only the functions that class calls. It
 * changes nothing on the machine: added addresses and host routes are kept in tables of this
 * process, each change is printed on standard error, and the best route is found among this
 * machine's interface addresses and those added here.
 */
#include <arpa/inet.h>
#include <ifaddrs.h>
#include <net/if.h>
#include <netinet/in.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#define NO_ERROR 0
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_NOT_FOUND 1168
#define ERROR_HOST_UNREACHABLE 1232
#define ERROR_OBJECT_ALREADY_EXISTS 5010
#define MAX_ENTRIES 64

typedef struct { /* MIB_IPFORWARDROW */
    uint32_t dest, mask, policy, next_hop, if_index, type, proto, age, next_hop_as, metric[5];
} ipforward_row;

typedef struct { /* MIB_IPFORWARD_ROW2, 104 bytes; only the IPv4 parts are named */
    uint64_t luid;
    uint32_t if_index;
    uint16_t dest_family, dest_port;
    uint32_t dest_addr;
    uint8_t dest_rest[20];
    uint8_t dest_prefix_length, pad1[3];
    uint16_t next_hop_family, next_hop_port;
    uint32_t next_hop_addr;
    uint8_t next_hop_rest[20];
    uint8_t site_prefix_length, pad2[3];
    uint32_t valid_lifetime, preferred_lifetime, metric;
    int32_t protocol;
    uint8_t loopback, autoconfigure_address, publish, immortal;
    uint32_t age;
    int32_t origin;
} ipforward_row2;
_Static_assert(sizeof(ipforward_row2) == 104, "MIB_IPFORWARD_ROW2 is 104 bytes");

typedef struct { uint32_t addr, mask, if_index, context; } address_entry;
typedef struct { uint32_t dest, if_index; } route_entry;

static address_entry addresses[MAX_ENTRIES];
static route_entry routes[MAX_ENTRIES];
static int address_count, route_count;
static uint32_t next_context = 1;

static const char *text(uint32_t addr) { /* addresses here are in network byte order */
    static char buffers[2][INET_ADDRSTRLEN];
    static int turn;
    struct in_addr in = { addr };
    turn ^= 1;
    return inet_ntop(AF_INET, &in, buffers[turn], INET_ADDRSTRLEN);
}

static int prefix_of(uint32_t mask) { return __builtin_popcount(mask); }

static void consider(uint32_t dest, uint32_t addr, uint32_t mask, uint32_t if_index, int *best, ipforward_row *row) {
    if ((dest & mask) != (addr & mask) || prefix_of(mask) <= *best)
        return;
    *best = prefix_of(mask);
    memset(row, 0, sizeof *row);
    row->dest = dest & mask;
    row->mask = mask;
    row->next_hop = addr;
    row->if_index = if_index;
    row->type = 3; /* MIB_IPROUTE_TYPE_DIRECT: on-link */
    row->proto = 2; /* MIB_IPPROTO_LOCAL */
}

uint32_t GetBestRoute(uint32_t dest, uint32_t source, ipforward_row *row) {
    int best = -1;
    struct ifaddrs *list, *item;
    (void)source;
    for (int i = 0; i < route_count; i++)
        consider(dest, routes[i].dest, 0xFFFFFFFFu, routes[i].if_index, &best, row);
    for (int i = 0; i < address_count; i++)
        consider(dest, addresses[i].addr, addresses[i].mask, addresses[i].if_index, &best, row);
    if (getifaddrs(&list) == 0) {
        for (item = list; item; item = item->ifa_next)
            if (item->ifa_addr && item->ifa_netmask && item->ifa_addr->sa_family == AF_INET)
                consider(dest, ((struct sockaddr_in *)item->ifa_addr)->sin_addr.s_addr,
                         ((struct sockaddr_in *)item->ifa_netmask)->sin_addr.s_addr,
                         if_nametoindex(item->ifa_name), &best, row);
        freeifaddrs(list);
    }
    return best < 0 ? ERROR_HOST_UNREACHABLE : NO_ERROR;
}

uint32_t AddIPAddress(uint32_t addr, uint32_t mask, uint32_t if_index, uint32_t *context, uint32_t *instance) {
    for (int i = 0; i < address_count; i++)
        if (addresses[i].addr == addr)
            return ERROR_OBJECT_ALREADY_EXISTS;
    if (address_count == MAX_ENTRIES)
        return ERROR_NOT_ENOUGH_MEMORY;
    addresses[address_count] = (address_entry){ addr, mask, if_index, next_context++ };
    *context = addresses[address_count].context;
    *instance = 0;
    fprintf(stderr, "iphlpapi stand-in: added address %s/%d on interface %u (context %u)\n",
            text(addr), prefix_of(mask), if_index, *context);
    address_count++;
    return NO_ERROR;
}

uint32_t DeleteIPAddress(uint32_t context) {
    for (int i = 0; i < address_count; i++)
        if (addresses[i].context == context) {
            fprintf(stderr, "iphlpapi stand-in: deleted address %s (context %u)\n", text(addresses[i].addr), context);
            addresses[i] = addresses[--address_count];
            return NO_ERROR;
        }
    return ERROR_NOT_FOUND;
}

void InitializeIpForwardEntry(ipforward_row2 *row) {
    memset(row, 0, sizeof *row);
    row->valid_lifetime = row->preferred_lifetime = 0xFFFFFFFFu;
    row->loopback = row->autoconfigure_address = row->publish = row->immortal = 1;
    row->site_prefix_length = 0xFF;
    row->metric = 0xFFFFFFFFu;
    row->protocol = -1;
}

static int find_route(const ipforward_row2 *row) {
    for (int i = 0; i < route_count; i++)
        if (routes[i].dest == row->dest_addr && routes[i].if_index == row->if_index)
            return i;
    return -1;
}

uint32_t CreateIpForwardEntry2(const ipforward_row2 *row) {
    if (find_route(row) >= 0)
        return ERROR_OBJECT_ALREADY_EXISTS;
    if (route_count == MAX_ENTRIES)
        return ERROR_NOT_ENOUGH_MEMORY;
    routes[route_count++] = (route_entry){ row->dest_addr, row->if_index };
    fprintf(stderr, "iphlpapi stand-in: added route %s/%d on interface %u\n",
            text(row->dest_addr), row->dest_prefix_length, row->if_index);
    return NO_ERROR;
}

uint32_t DeleteIpForwardEntry2(const ipforward_row2 *row) {
    int i = find_route(row);
    if (i < 0)
        return ERROR_NOT_FOUND;
    fprintf(stderr, "iphlpapi stand-in: deleted route %s/%d on interface %u\n",
            text(row->dest_addr), row->dest_prefix_length, row->if_index);
    routes[i] = routes[--route_count];
    return NO_ERROR;
}
