/*
 * Wraps the native Opus library through P/Invoke so the voice code can create mono encoders and
 * decoders, convert float PCM to packets and back, and free the native state. Handles are plain
 * IntPtr values that the caller owns: create one, pass it to Encode, Decode or ResetDecoder, then
 * hand it to the matching Destroy method. Each Destroy method takes the handle by ref and zeroes
 * it, so a second call does nothing. Configuration and native failures are turned into
 * InvalidOperationException, while Encode and Decode pass the library's result code straight back.
 */
using System;
using System.Runtime.InteropServices;

namespace CCVoice
{
    internal static class OpusCodecNative
    {
        private const string LibraryName = "opus";
        private const int ApplicationVoip = 2048;
        private const int SetBitrateRequest = 4002;
        private const int SetVbrRequest = 4006;
        private const int SetComplexityRequest = 4010;
        private const int SetInbandFecRequest = 4012;
        private const int SetPacketLossPercentRequest = 4014;
        private const int SetDtxRequest = 4016;
        private const int ResetStateRequest = 4028;

        [DllImport(LibraryName, EntryPoint = "opus_encoder_create", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr opus_encoder_create(
            int sampleRate,
            int channels,
            int application,
            out int error
        );

        [DllImport(LibraryName, EntryPoint = "opus_encoder_destroy", CallingConvention = CallingConvention.Cdecl)]
        private static extern void opus_encoder_destroy(IntPtr encoder);

        [DllImport(LibraryName, EntryPoint = "opus_encode_float", CallingConvention = CallingConvention.Cdecl)]
        private static extern int opus_encode_float(
            IntPtr encoder,
            [In] float[] pcm,
            int frameSize,
            [Out] byte[] data,
            int maxDataBytes
        );

        /// <summary>
        /// The native ctl function takes a variable argument list, and this binding fixes it to a
        /// single int value, which is what every encoder setter below sends.
        /// </summary>
        [DllImport(LibraryName, EntryPoint = "opus_encoder_ctl", CallingConvention = CallingConvention.Cdecl)]
        private static extern int opus_encoder_ctl_int(IntPtr encoder, int request, int value);

        [DllImport(LibraryName, EntryPoint = "opus_decoder_create", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr opus_decoder_create(
            int sampleRate,
            int channels,
            out int error
        );

        [DllImport(LibraryName, EntryPoint = "opus_decoder_destroy", CallingConvention = CallingConvention.Cdecl)]
        private static extern void opus_decoder_destroy(IntPtr decoder);

        [DllImport(LibraryName, EntryPoint = "opus_decode_float", CallingConvention = CallingConvention.Cdecl)]
        private static extern int opus_decode_float(
            IntPtr decoder,
            [In] byte[] data,
            int length,
            [Out] float[] pcm,
            int frameSize,
            int decodeFec
        );

        /// <summary>
        /// Same ctl entry point with no value argument, used only for requests that take none, such
        /// as the state reset.
        /// </summary>
        [DllImport(LibraryName, EntryPoint = "opus_decoder_ctl", CallingConvention = CallingConvention.Cdecl)]
        private static extern int opus_decoder_ctl_no_value(IntPtr decoder, int request);

        [DllImport(LibraryName, EntryPoint = "opus_get_version_string", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr opus_get_version_string();

        internal static IntPtr CreateEncoder(int sampleRate, int bitrate)
        {
            int error;
            // Channel count is fixed at 1, so every frame size and buffer length in this class
            // counts mono samples.
            var encoder = opus_encoder_create(sampleRate, 1, ApplicationVoip, out error);
            // Both a null handle and a nonzero error code count as failure, so a handle is
            // returned only when the library reports success.
            if (encoder == IntPtr.Zero || error != 0)
                throw new InvalidOperationException("opus_encoder_create failed: " + error);

            // If any setting is rejected, the catch frees the half-configured encoder before
            // rethrowing, so a failed create never leaks native memory.
            try
            {
                Check(
                    opus_encoder_ctl_int(encoder, SetBitrateRequest, bitrate),
                    "bitrate"
                );
                Check(opus_encoder_ctl_int(encoder, SetVbrRequest, 1), "vbr");
                Check(opus_encoder_ctl_int(encoder, SetComplexityRequest, 5), "complexity");
                Check(opus_encoder_ctl_int(encoder, SetInbandFecRequest, 1), "fec");
                // Telling the encoder to expect 12 percent packet loss works together with the
                // in-band FEC enabled above, so the encoder has a loss level to add redundancy
                // for.
                Check(
                    opus_encoder_ctl_int(encoder, SetPacketLossPercentRequest, 12),
                    "packet loss"
                );
                Check(opus_encoder_ctl_int(encoder, SetDtxRequest, 0), "dtx");
                return encoder;
            }
            catch
            {
                opus_encoder_destroy(encoder);
                throw;
            }
        }

        internal static int Encode(
            IntPtr encoder,
            float[] pcm,
            int frameSize,
            byte[] output
        )
        {
            // Returns the packet length in bytes, or a negative Opus error code, and output.Length
            // caps how many bytes the encoder may write.
            return opus_encode_float(encoder, pcm, frameSize, output, output.Length);
        }

        internal static void DestroyEncoder(ref IntPtr encoder)
        {
            // The caller's variable is cleared before the native free, so a later call with the
            // same variable sees zero and skips the destroy.
            var value = encoder;
            encoder = IntPtr.Zero;
            if (value != IntPtr.Zero)
                opus_encoder_destroy(value);
        }

        internal static IntPtr CreateDecoder(int sampleRate)
        {
            int error;
            var decoder = opus_decoder_create(sampleRate, 1, out error);
            if (decoder == IntPtr.Zero || error != 0)
                throw new InvalidOperationException("opus_decoder_create failed: " + error);
            return decoder;
        }

        internal static int Decode(
            IntPtr decoder,
            byte[] encoded,
            int length,
            float[] pcm,
            bool fec
        )
        {
            // pcm.Length is passed as the frame size, so the buffer must be large enough for the
            // longest frame expected. The result is the number of samples decoded, or a negative
            // error code. When fec is true, the decoder rebuilds the previous lost frame from
            // redundancy carried in this packet.
            return opus_decode_float(decoder, encoded, length, pcm, pcm.Length, fec ? 1 : 0);
        }

        internal static void ResetDecoder(IntPtr decoder)
        {
            // A zero handle is skipped, so resetting a decoder that was never created or was
            // already destroyed is harmless.
            if (decoder != IntPtr.Zero)
                Check(opus_decoder_ctl_no_value(decoder, ResetStateRequest), "decoder reset");
        }

        internal static void DestroyDecoder(ref IntPtr decoder)
        {
            var value = decoder;
            decoder = IntPtr.Zero;
            if (value != IntPtr.Zero)
                opus_decoder_destroy(value);
        }

        internal static string Version()
        {
            var pointer = opus_get_version_string();
            // The version text is read from a native C string without freeing it, and a null
            // pointer or failed conversion yields "unknown".
            return pointer == IntPtr.Zero
                ? "unknown"
                : Marshal.PtrToStringAnsi(pointer) ?? "unknown";
        }

        private static void Check(int result, string operation)
        {
            // Only negative results are errors, so zero and positive ctl return values pass.
            if (result < 0)
                throw new InvalidOperationException("Opus " + operation + " failed: " + result);
        }
    }
}
