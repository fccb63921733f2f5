/* RalnoTor native runtime library: package validation and the raw mix kernel. */
#include <stdint.h>
#include <stddef.h>

#if defined(_WIN32)
#define RALNOTOR_EXPORT __declspec(dllexport)
#else
#define RALNOTOR_EXPORT __attribute__((visibility("default")))
#endif

/* Status codes of the CB_ERR table. */
#define CB_OK 0
#define CB_ERR_NULL 6
#define CB_ERR_INVALID_FORMAT 8
#define CB_ERR_VERSION 9

#define TAG_U256 0x13
#define TAG_BYTES_INLINE 0x32

static uint32_t read_u16(const uint8_t *p) { return (uint32_t)p[0] | ((uint32_t)p[1] << 8); }
static uint32_t read_u32(const uint8_t *p) { return read_u16(p) | (read_u16(p + 2) << 16); }

/* A 256-bit little-endian field whose upper 24 bytes must be zero; returns 0 when they are not. */
static int read_u64_from_u256(const uint8_t *p, uint64_t *value)
{
    uint64_t v = 0;
    for (int i = 8; i < 32; i++) if (p[i] != 0) return 0;
    for (int i = 0; i < 8; i++) v |= (uint64_t)p[i] << (i * 8);
    *value = v;
    return 1;
}

static int field_is(const uint8_t *bytes, size_t offset, uint64_t expected)
{
    uint64_t value;
    return read_u64_from_u256(bytes + offset, &value) && value == expected;
}

/* Accepts exactly the layout of RalnoTorVmCompiler.PackBlob, checked as UnpackBlob checks it, with
   a root record of inline bytes (0x32) or of one u256 (0x13, 32 value bytes, record length 33). */
RALNOTOR_EXPORT int32_t RalnoTor_ValidateBuffer(const uint8_t *bytes, uint64_t length)
{
    uint64_t record, payload;
    if (bytes == NULL || length == 0) return CB_ERR_NULL;
    if (length < 417) return CB_ERR_INVALID_FORMAT;
    if (read_u32(bytes) != 0x54494243u) return CB_ERR_INVALID_FORMAT;
    if (read_u16(bytes + 4) != 0 || read_u16(bytes + 6) != 0) return CB_ERR_VERSION;
    if (read_u32(bytes + 8) != 256) return CB_ERR_INVALID_FORMAT;
    if (!field_is(bytes, 16, length)) return CB_ERR_INVALID_FORMAT;
    if (!field_is(bytes, 48, 256) || !field_is(bytes, 80, 128)) return CB_ERR_INVALID_FORMAT;
    if (!field_is(bytes, 112, 1) || !field_is(bytes, 144, 0)) return CB_ERR_INVALID_FORMAT;
    if (read_u32(bytes + 256) != 1 || !field_is(bytes, 272, 384)) return CB_ERR_INVALID_FORMAT;
    if (!read_u64_from_u256(bytes + 304, &record)) return CB_ERR_INVALID_FORMAT;
    if (bytes[384] == TAG_U256) return record == 33 && length == 417 ? CB_OK : CB_ERR_INVALID_FORMAT;
    if (bytes[384] != TAG_BYTES_INLINE || !read_u64_from_u256(bytes + 385, &payload)) return CB_ERR_INVALID_FORMAT;
    if (payload > UINT64_MAX - 417 || record != payload + 33 || length != payload + 417) return CB_ERR_INVALID_FORMAT;
    return CB_OK;
}

/* One lane of CbVm.ParallelKernel run over every i. */
RALNOTOR_EXPORT uint64_t RalnoTor_MixKernel(uint64_t iterations, uint64_t seed)
{
    uint64_t checksum = 0;
    for (uint64_t i = 0; i < iterations; i++)
    {
        seed ^= i + 0x9E3779B97F4A7C15ULL;
        seed ^= seed >> 30;
        seed *= 0xBF58476D1CE4E5B9ULL;
        seed ^= seed >> 27;
        checksum ^= seed * 0x94D049BB133111EBULL + (i + 1);
    }
    return checksum;
}
