/*
 * Stand-in for the mouse vendor's native SBC decoder, audio_decoder.dll, which this machine
 * lacks: the three functions that src/SbcDecoder.cs calls, handing the work on to Debian's libsbc.
 * The build compiles it into a shared library named audio_decoder.dll beside the assemblies.
 */
#include <stdint.h>
#include <sys/types.h>
#include <sbc/sbc.h>

static sbc_t decoder;
static int started;

/* Starts a decoder for the stream that begins with frame; libsbc takes the stream's settings
 * (rate, blocks, subbands, bitpool) from each frame's own header as it decodes. */
short audio_sw_decoder_init(const uint8_t *frame)
{
    (void)frame;
    if (started)
        sbc_finish(&decoder);
    started = 0;
    if (sbc_init(&decoder, 0) < 0)
        return -1;
    decoder.endian = SBC_LE;
    started = 1;
    return 0;
}

/* Decodes the one SBC frame in in_buf into 16-bit little-endian PCM; *out_len is the room in
 * out_buf on entry and the bytes written on return. Non-zero when the frame does not decode. */
int audio_sw_decoder_buff(const uint8_t *in_buf, int len, uint8_t *out_buf, uint32_t *out_len)
{
    size_t written = 0;
    ssize_t used;

    if (!started || len <= 0)
        return -1;
    used = sbc_decode(&decoder, in_buf, (size_t)len, out_buf, *out_len, &written);
    if (used <= 0) {
        *out_len = 0;
        return used < 0 ? (int)used : -1;
    }
    *out_len = (uint32_t)written;
    return 0;
}

void audio_sw_decoder_deinit(void)
{
    if (started)
        sbc_finish(&decoder);
    started = 0;
}
