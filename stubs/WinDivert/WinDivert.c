/* Stand-in for WinDivert.dll and its kernel driver, built on systems other
 * than Windows so that WinDivertNat runs there; it is not the driver.
 * Only the five functions that WinDivertNat.cs imports, in its signatures.
 *
 * Packets travel as UDP datagrams on loopback, one raw IPv4 packet each. A
 * handle of layer L is a UDP socket bound to 127.0.0.1:P+L (NETWORK 0 at P,
 * NETWORK_FORWARD 1 at P+1), P being 47000 or $WINDIVERT_STUB_PORT. The
 * filter is not evaluated: what is sent to a layer's port stands for what its
 * filter passes. The last sender seen on any handle is the wire, and
 * WinDivertSend sends there. */
#include <arpa/inet.h>
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <sys/socket.h>
#include <unistd.h>

typedef struct {
    int64_t Timestamp;
    uint32_t Flags;      /* low 8 bits: layer; bit 17: outbound */
    uint32_t Reserved2;
    uint8_t Data[64];
} WINDIVERT_ADDRESS;

#define INVALID_HANDLE_VALUE ((void *)(intptr_t)-1)

static struct sockaddr_in wire;

/* A handle is its socket's descriptor plus one, so that 0 stays invalid. */
static int fd_of(void *handle) { return (int)(intptr_t)handle - 1; }

static int base_port(void) {
    const char *s = getenv("WINDIVERT_STUB_PORT");
    return s && *s ? atoi(s) : 47000;
}

void *WinDivertOpen(const char *filter, int layer, int16_t priority, uint64_t flags) {
    (void)filter; (void)priority; (void)flags;
    struct sockaddr_in a = { .sin_family = AF_INET, .sin_port = htons((uint16_t)(base_port() + layer)),
                             .sin_addr.s_addr = htonl(INADDR_LOOPBACK) };
    int fd = socket(AF_INET, SOCK_DGRAM, 0);
    if (fd < 0) return INVALID_HANDLE_VALUE;
    if (bind(fd, (struct sockaddr *)&a, sizeof a) < 0) {
        int e = errno;
        close(fd);
        errno = e;
        return INVALID_HANDLE_VALUE;
    }
    return (void *)(intptr_t)(fd + 1);
}

int WinDivertRecv(void *handle, void *packet, unsigned packetLen, unsigned *recvLen, WINDIVERT_ADDRESS *addr) {
    struct sockaddr_in from, self;
    socklen_t fromLen = sizeof from, selfLen = sizeof self;
    ssize_t n = recvfrom(fd_of(handle), packet, packetLen, 0, (struct sockaddr *)&from, &fromLen);
    if (n <= 0 || getsockname(fd_of(handle), (struct sockaddr *)&self, &selfLen) < 0) return 0; /* 0: closed */
    wire = from;
    *recvLen = (unsigned)n;
    addr->Flags = (addr->Flags & ~0xFFu) | (uint32_t)(ntohs(self.sin_port) - base_port());
    return 1;
}

int WinDivertSend(void *handle, const void *packet, unsigned packetLen, unsigned *sendLen, WINDIVERT_ADDRESS *addr) {
    (void)addr;
    ssize_t n = sendto(fd_of(handle), packet, packetLen, 0, (struct sockaddr *)&wire, sizeof wire);
    if (n < 0) return 0;
    *sendLen = (unsigned)n;
    return 1;
}

int WinDivertClose(void *handle) {
    shutdown(fd_of(handle), SHUT_RDWR); /* wakes a WinDivertRecv waiting on it */
    return close(fd_of(handle)) == 0;
}

static uint32_t sum16(const uint8_t *p, size_t n, uint32_t s) {
    for (; n > 1; p += 2, n -= 2) s += (uint32_t)(p[0] << 8 | p[1]);
    if (n) s += (uint32_t)p[0] << 8;
    return s;
}

static uint16_t fold(uint32_t s) {
    while (s >> 16) s = (s & 0xFFFF) + (s >> 16);
    return (uint16_t)~s;
}

static void put16(uint8_t *p, uint16_t v) { p[0] = (uint8_t)(v >> 8); p[1] = (uint8_t)v; }

/* IPv4 header checksum, then the TCP or UDP checksum (with the pseudo-header)
 * or the ICMP checksum, in place. */
int WinDivertHelperCalcChecksums(void *packet, unsigned packetLen, WINDIVERT_ADDRESS *addr, uint64_t flags) {
    uint8_t *p = packet;
    (void)addr; (void)flags;
    if (packetLen < 20 || p[0] >> 4 != 4 || (p[0] & 0xF) * 4u > packetLen) return 0;
    size_t ihl = (p[0] & 0xF) * 4u, n = packetLen - ihl;
    put16(p + 10, 0);
    put16(p + 10, fold(sum16(p, ihl, 0)));
    size_t off = p[9] == 6 ? 16 : p[9] == 17 ? 6 : p[9] == 1 ? 2 : 0;
    if (off == 0 || n < off + 2) return 1;
    uint8_t *l4 = p + ihl;
    put16(l4 + off, 0);
    uint16_t c = fold(sum16(l4, n, p[9] == 1 ? 0 : sum16(p + 12, 8, p[9] + (uint32_t)n)));
    put16(l4 + off, p[9] == 17 && c == 0 ? 0xFFFF : c);
    return 1;
}
