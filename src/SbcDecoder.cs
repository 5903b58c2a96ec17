/*
 * Decodes compressed audio frames one at a time through a native decoder library, returning 256
 * bytes of PCM per frame. The first DecodeNext after startup or after DecodeEnd initializes the
 * decoder from that frame. Later calls keep using the decoder until DecodeEnd releases it. All
 * calls share one lock, since the native functions take no handle. The first failure message stays
 * in LastError until ResetError clears it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

// SBC 音频帧解码：调用 audio_decoder.dll，逐帧解码，每帧输出 256 字节 PCM。
internal static class SbcDecoder
{
    private static readonly object Lock = new object();
    private static bool decoding;
    private static string lastError;   // 最近一次失败原因（供诊断卡片展示）

    [DllImport("audio_decoder.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern short audio_sw_decoder_init(byte[] frame);

    [DllImport("audio_decoder.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int audio_sw_decoder_buff(byte[] inBuf, int len, byte[] outBuf, ref uint outLen);

    [DllImport("audio_decoder.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern void audio_sw_decoder_deinit();

    public static string LastError
    {
        get { lock (Lock) return lastError; }
    }

    /// <summary>
    /// Only called while Lock is held, so the check and the write are not interleaved.
    /// </summary>
    private static void RecordError(string why)
    {
        // 只记第一条错误，避免被后续连锁失败冲掉真正原因。
        if (lastError != null) return;
        lastError = why;
    }

    public static void ResetError()
    {
        lock (Lock) lastError = null;
    }

    private static string DllPath()
    {
        try { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "audio_decoder.dll"); }
        catch { return "audio_decoder.dll"; }
    }

    /// <summary>解码一帧；成功返回 256 字节 PCM，失败返回 null。</summary>
    public static byte[] DecodeNext(byte[] frame)
    {
        if (frame == null || frame.Length == 0) return null;
        lock (Lock)
        {
            try
            {
                if (!decoding)
                {
                    audio_sw_decoder_init(frame);
                    decoding = true;
                }
                // Input goes into a fixed 96-byte buffer: longer frames are cut to 96 bytes and
                // shorter ones are followed by zeros.
                var inBuf = new byte[96];
                var outBuf = new byte[4096];
                // outLen passes the 4096-byte output capacity to the decoder.
                uint outLen = (uint)outBuf.Length;
                int inLen = Math.Min(frame.Length, inBuf.Length);
                Array.Copy(frame, inBuf, inLen);
                int rc = audio_sw_decoder_buff(inBuf, inLen, outBuf, ref outLen);
                if (rc != 0)
                {
                    if (lastError == null)
                        RecordError("解码器返回 rc=" + rc + "（帧长 " + frame.Length + " 字节）");
                    return null;
                }
                // The first 256 bytes of output are always returned as the frame's PCM.
                var pcm = new byte[256];
                Array.Copy(outBuf, pcm, 256);
                return pcm;
            }
            catch (Exception e)
            {
                if (lastError == null) RecordError(e.GetType().Name + ": " + e.Message + "（" + DllPath() + "）");
                return null;
            }
        }
    }

    public static void DecodeEnd()
    {
        lock (Lock)
        {
            // When nothing is initialized there is nothing to release; errors from deinit are
            // ignored and the state is still reset, so the next frame initializes again.
            if (!decoding) return;
            try { audio_sw_decoder_deinit(); } catch { }
            decoding = false;
        }
    }
}
