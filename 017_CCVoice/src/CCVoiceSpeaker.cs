/*
 * Plays one remote speaker's voice by turning incoming mu-law or Opus packets into a streaming,
 * looping Unity audio clip. The Enqueue methods check each packet, copy it and insert it into a
 * list of pending frames sorted by sequence. Update then calls PumpJitterBuffer, which decodes
 * frames from that list into a shared queue of float samples. OnAudioRead drains that queue into
 * the audio buffer, applying fades and gain. sampleLock guards the queue, the pending list and the
 * fade state shared between these paths. Mute, volume and the actor transform are refreshed from
 * VoiceClient on timers in Update.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CCVoice
{
    /// <summary>
    /// Frames are held before playback until about targetPlaybackSamples of audio can be buffered;
    /// that figure only grows with the audio block size seen.
    /// </summary>
    public sealed class CCVoiceSpeaker : MonoBehaviour
    {
        private const int SampleRate = 12000;
        private const int FrameSamples = 240;
        private const int LegacyFrameSamples = 300;
        private const int FrameDurationMs = 20;
        private const int LegacyFrameDurationMs = 25;
        private const int TargetPrebufferFrames = 4;
        private const int TargetPlaybackSamples = 960;
        private const int ReorderFrames = 3;
        private const int MaxPendingFrames = 24;
        private const int MaxBufferedSamples = 4800;
        private const int AudioFadeSamples = 48;
        private const float VoiceMakeupGain = 1.6f;
        private const float TargetRefreshInterval = 0.35f;
        private const float MaxReorderHoldSeconds = 0.06f;
        private const float MaxStartWaitSeconds = 0.30f;
        private const float PlaybackTailSeconds = 0.50f;
        private const int VoiceAudioPriority = 160;
        private const byte CodecMuLawLegacy25 = 1;
        private const byte CodecOpus20 = 2;
        private const byte CodecMuLaw20 = 3;

        /// <summary>
        /// Created lazily by EnsureAudioSource on the first accepted packet, and set to null again
        /// by Shutdown.
        /// </summary>
        private AudioSource source;
        private readonly object sampleLock = new object();
        /// <summary>
        /// Decoded mono samples waiting for OnAudioRead; TrimSampleBacklogLocked caps it at
        /// MaxBufferedSamples.
        /// </summary>
        private readonly Queue<float> samples = new Queue<float>();
        /// <summary>
        /// Kept in ascending sequence order (with wraparound) by EnqueueEncoded, so index 0 is
        /// always the next frame to release.
        /// </summary>
        private readonly List<BufferedVoiceFrame> pendingFrames = new List<BufferedVoiceFrame>();
        private AudioClip streamClip;
        private Transform target;
        private float targetRefreshAt;
        private float settingsRefreshAt;
        private float audibleUntil;
        private float pushToTalkUntil;
        private float lastActivityAt;
        private float lastAudioPacketAt;
        private float cachedVoiceVolume = 1.0f;
        /// <summary>
        /// Written by Update and read once per block by OnAudioRead without taking sampleLock,
        /// hence volatile.
        /// </summary>
        private volatile float outputGain;
        private volatile bool mutedForAudio;
        private bool shuttingDown;
        private bool playbackPrimed;
        private bool releasedSequenceInitialized;
        /// <summary>
        /// lastReleasedSequence and lastReleasedTimestamp are meaningful only while
        /// releasedSequenceInitialized is true; late or repeated frames are judged against them.
        /// </summary>
        private uint lastReleasedSequence;
        private uint lastReleasedTimestamp;
        private byte lastReleasedCodec;
        private uint legacySequence;
        private IntPtr opusDecoder;
        private bool opusDecoderFailureLogged;
        /// <summary>
        /// Once a 20 ms codec has been seen, 25 ms legacy mu-law frames are dropped until Clear,
        /// Shutdown or a fresh push-to-talk press resets this.
        /// </summary>
        private bool modernStreamDetected;
        private string loggedIdentity = "";
        private bool audioHadSamples;
        /// <summary>
        /// Largest block length the read callback has been asked to fill; Update passes it to
        /// RefreshPlaybackTarget.
        /// </summary>
        private volatile int audioCallbackSamples;
        private int fadeInRemaining;
        private int fadeOutRemaining;
        private float fadeOutStart;
        private float lastOutputSample;
        private int targetPlaybackSamples = TargetPlaybackSamples;
        private int startPrebufferFrames = TargetPrebufferFrames;

        public int ActorId { get; set; }
        public int AuthId { get; set; }
        public string DisplayName { get; set; }
        public bool HasTarget { get { return target != null; } }

        private void Awake()
        {
            lastActivityAt = Time.realtimeSinceStartup;
        }

        private void Update()
        {
            // Unscaled real time is used everywhere here, so pausing or slowing game time does not
            // stall the buffer.
            float now = Time.realtimeSinceStartup;
            if (now >= targetRefreshAt)
            {
                targetRefreshAt = now + TargetRefreshInterval;
                target = VoiceClient.FindActorTransform(ActorId, AuthId);
            }
            if (now >= settingsRefreshAt)
            {
                settingsRefreshAt = now + 0.20f;
                mutedForAudio = VoiceClient.IsMuted(AuthId, DisplayName);
                cachedVoiceVolume = VoiceClient.GetVoiceVolume(AuthId, DisplayName);
            }
            // Run on every frame but cheap, because RefreshPlaybackTarget only raises the target
            // and returns early otherwise.
            RefreshPlaybackTarget(audioCallbackSamples);
            outputGain = mutedForAudio ? 0f : cachedVoiceVolume * VoiceMakeupGain;
            if (mutedForAudio)
            {
                // Muting discards everything buffered, so unmuting starts fresh instead of
                // replaying stale speech.
                Clear();
                return;
            }

            PumpJitterBuffer(now);

            // After PlaybackTailSeconds with no accepted packet and nothing buffered, playback
            // stops and must be primed again before it restarts.
            if (source != null && source.isPlaying &&
                now >= lastAudioPacketAt + PlaybackTailSeconds)
            {
                bool buffered;
                lock (sampleLock)
                    buffered = samples.Count > 0 || pendingFrames.Count > 0;
                if (!buffered)
                {
                    source.Stop();
                    lock (sampleLock)
                    {
                        playbackPrimed = false;
                        ResetAudioSmoothingLocked();
                    }
                }
            }
        }

        /// <summary>
        /// Legacy overload: numbers packets locally and passes timestamp 0, so
        /// ReleaseOldestFrameLocked never inserts loss concealment for them.
        /// </summary>
        public void Enqueue(byte[] data, int offset, int count)
        {
            uint sequence = legacySequence++;
            EnqueueMuLaw(sequence, 0, data, offset, count);
        }

        public void Enqueue(uint sequence, uint timestamp, byte[] data, int offset, int count)
        {
            EnqueueMuLaw(sequence, timestamp, data, offset, count);
        }

        public void EnqueueMuLaw(uint sequence, uint timestamp, byte[] data, int offset, int count)
        {
            // A 300-byte payload is taken as a 25 ms legacy frame; any other length is tagged as a
            // 20 ms frame and must then be exactly 240 bytes to pass validation.
            byte codec = count == LegacyFrameSamples ? CodecMuLawLegacy25 : CodecMuLaw20;
            EnqueueEncoded(sequence, timestamp, codec, data, offset, count);
        }

        public void EnqueueOpus(uint sequence, uint timestamp, byte[] data, int offset, int count)
        {
            EnqueueEncoded(sequence, timestamp, CodecOpus20, data, offset, count);
        }

        private void EnqueueEncoded(uint sequence, uint timestamp, byte codec, byte[] data,
            int offset, int count)
        {
            TouchActivity();
            bool validMuLaw = (codec == CodecMuLaw20 && count == FrameSamples) ||
                (codec == CodecMuLawLegacy25 && count == LegacyFrameSamples);
            // Opus payloads are accepted only in the range 1 to 200 bytes.
            bool validOpus = codec == CodecOpus20 && count > 0 && count <= 200;
            if ((!validMuLaw && !validOpus) || offset < 0 || data == null ||
                offset + count > data.Length)
                return;
            if (mutedForAudio)
                return;
            // The payload is copied because the frame may sit in the pending list after the caller
            // reuses its buffer.
            byte[] owned = new byte[count];
            Buffer.BlockCopy(data, offset, owned, 0, count);
            float now = Time.realtimeSinceStartup;
            bool accepted = false;
            lock (sampleLock)
            {
                bool modern = codec == CodecOpus20 || codec == CodecMuLaw20;
                // The first modern frame purges any legacy frames still pending so the two formats
                // never interleave in playback.
                if (modern && !modernStreamDetected)
                {
                    modernStreamDetected = true;
                    for (int i = pendingFrames.Count - 1; i >= 0; i--)
                    {
                        if (pendingFrames[i].Codec == CodecMuLawLegacy25)
                            pendingFrames.RemoveAt(i);
                    }
                }
                else if (codec == CodecMuLawLegacy25 && modernStreamDetected)
                    return;
                // Frames at or before the last released sequence arrived too late to play and are
                // dropped.
                if (releasedSequenceInitialized &&
                    !IsSequenceNewer(sequence, lastReleasedSequence))
                    return;
                bool duplicate = false;
                int insertAt = pendingFrames.Count;
                // One pass both spots a duplicate sequence and finds the first entry this frame
                // precedes; with none, it goes at the end.
                for (int i = 0; i < pendingFrames.Count; i++)
                {
                    if (pendingFrames[i].Sequence == sequence)
                    {
                        duplicate = true;
                        break;
                    }
                    if (insertAt == pendingFrames.Count &&
                        IsSequenceBefore(sequence, pendingFrames[i].Sequence))
                        insertAt = i;
                }
                if (!duplicate)
                {
                    pendingFrames.Insert(insertAt, new BufferedVoiceFrame(
                        sequence, timestamp, now, codec, owned));
                    // On overflow the oldest frames (lowest sequences) are dropped first.
                    while (pendingFrames.Count > MaxPendingFrames)
                        pendingFrames.RemoveAt(0);
                    accepted = true;
                }
            }
            if (!accepted)
                return;

            // Only an accepted frame creates the audio source and extends the tail and
            // speaking-indicator windows.
            EnsureAudioSource();
            lastAudioPacketAt = now;
            audibleUntil = now + 0.25f;
        }

        /// <summary>
        /// Resets the jitter buffer and sequence tracking but keeps the audio source and clip,
        /// unlike Shutdown.
        /// </summary>
        public void Clear()
        {
            lock (sampleLock)
            {
                samples.Clear();
                pendingFrames.Clear();
                audibleUntil = 0.0f;
                pushToTalkUntil = 0.0f;
                playbackPrimed = false;
                releasedSequenceInitialized = false;
                lastReleasedCodec = 0;
                modernStreamDetected = false;
                ResetAudioSmoothingLocked();
            }
            ResetOpusDecoder();
            if (source != null && source.isPlaying)
                source.Stop();
        }

        public void SetIdentity(int actorId, int authId, string displayName)
        {
            TouchActivity();
            ActorId = actorId;
            AuthId = authId;
            DisplayName = displayName;
            // The identity key makes the log line appear only when actor, auth id or name actually
            // change.
            string identity = actorId + ":" + authId + ":" + (displayName ?? "");
            if (identity != loggedIdentity)
            {
                loggedIdentity = identity;
                Debug.Log("CCVoice identity actor=" + actorId + " auth=" + authId +
                    " name=" + (displayName ?? ""));
            }
        }

        /// <summary>
        /// Draws a list row and returns true only while the speaker is unmuted and has buffered
        /// audio, a packet within the last 0.25 s or push-to-talk held within the last 0.6 s.
        /// </summary>
        public bool DrawIcon(Texture2D icon, int fallbackIndex)
        {
            if (mutedForAudio)
                return false;
            bool active;
            lock (sampleLock)
                active = samples.Count > 0 || pendingFrames.Count > 0 ||
                    Time.realtimeSinceStartup <= audibleUntil ||
                    Time.realtimeSinceStartup <= pushToTalkUntil;
            if (!active)
                return false;
            VoiceClient.DrawVoiceListRow(icon, SafeDisplayName(), fallbackIndex, false);
            return true;
        }

        public void SetPushToTalk(bool pressed)
        {
            TouchActivity();
            bool wasPressed;
            lock (sampleLock)
            {
                // A press counts as new only if the previous press window has already lapsed; a
                // new press clears modernStreamDetected so legacy frames are accepted again.
                wasPressed = Time.realtimeSinceStartup <= pushToTalkUntil;
                if (pressed && !wasPressed)
                    modernStreamDetected = false;
                // Each press report extends the window by 0.6 s; a release report ends it at once.
                pushToTalkUntil = pressed ? Time.realtimeSinceStartup + 0.6f : 0.0f;
            }
        }

        /// <summary>
        /// Idle requires all of: no activity for timeout seconds, push-to-talk window over, and
        /// both buffers empty.
        /// </summary>
        public bool IsIdle(float now, float timeout)
        {
            bool idle;
            lock (sampleLock)
                idle = now >= lastActivityAt + timeout && now > pushToTalkUntil &&
                    samples.Count == 0 && pendingFrames.Count == 0;
            return idle;
        }

        public void Shutdown()
        {
            // Guarded so the explicit call and the one from OnDestroy release native and Unity
            // resources only once.
            if (shuttingDown)
                return;
            shuttingDown = true;
            lock (sampleLock)
            {
                samples.Clear();
                pendingFrames.Clear();
                audibleUntil = 0.0f;
                pushToTalkUntil = 0.0f;
                playbackPrimed = false;
                releasedSequenceInitialized = false;
                lastReleasedCodec = 0;
                modernStreamDetected = false;
                ResetAudioSmoothingLocked();
            }
            // The Opus decoder is destroyed here rather than reset, since the component is going
            // away.
            OpusCodecNative.DestroyDecoder(ref opusDecoder);
            if (source != null)
            {
                source.Stop();
                source.clip = null;
            }
            AudioClip clip = streamClip;
            streamClip = null;
            if (clip != null)
                Destroy(clip);
            source = null;
        }

        private void OnDestroy()
        {
            Shutdown();
        }

        private void EnsureAudioSource()
        {
            if (source != null || shuttingDown)
                return;
            // The clip holds one second of mono audio at SampleRate and loops; OnAudioRead
            // supplies all of its data.
            source = gameObject.AddComponent<AudioSource>();
            streamClip = AudioClip.Create(gameObject.name + ".Stream", SampleRate, 1, SampleRate,
                true, OnAudioRead);
            source.clip = streamClip;
            source.playOnAwake = false;
            source.loop = true;
            source.volume = 1.0f;
            source.spatialBlend = 0.0f;
            source.dopplerLevel = 0.0f;
            source.priority = VoiceAudioPriority;
            try
            {
                int blockSamples;
                int bufferCount;
                // The DSP block size lets the prebuffer target be raised before the first read
                // callback reports a length.
                AudioSettings.GetDSPBufferSize(out blockSamples, out bufferCount);
                RefreshPlaybackTarget(blockSamples);
                Debug.Log("CCVoice audio DSP block=" + blockSamples + " buffers=" +
                    bufferCount + " prebuffer=" + targetPlaybackSamples);
            }
            catch
            {
            }
        }

        private void RefreshPlaybackTarget(int callbackSamples)
        {
            if (callbackSamples <= 0)
                return;
            // Adds 480 samples of margin above one callback block, rounds up to whole frames and
            // caps at MaxBufferedSamples. For example, a 1024-sample block gives max(960, 1504) =
            // 1504, rounded up to 1680 (7 frames), so startPrebufferFrames becomes max(4, 7) = 7.
            int target = Math.Max(TargetPlaybackSamples, callbackSamples + 480);
            target = (target + FrameSamples - 1) / FrameSamples * FrameSamples;
            target = Math.Min(MaxBufferedSamples, target);
            // The target never shrinks, so a later smaller block size leaves the larger prebuffer
            // in place.
            if (target <= targetPlaybackSamples)
                return;
            targetPlaybackSamples = target;
            startPrebufferFrames = Math.Min(MaxPendingFrames,
                Math.Max(TargetPrebufferFrames, target / FrameSamples));
        }

        private void PumpJitterBuffer(float now)
        {
            if (source == null || shuttingDown)
                return;
            bool shouldPlay = false;
            lock (sampleLock)
            {
                // Before priming, playback waits for startPrebufferFrames frames or for the oldest
                // frame to have waited MaxStartWaitSeconds, whichever comes first.
                if (!playbackPrimed)
                {
                    bool enoughPackets = pendingFrames.Count >= startPrebufferFrames ||
                        (pendingFrames.Count > 0 && now - pendingFrames[0].ArrivedAt >= MaxStartWaitSeconds);
                    if (enoughPackets)
                    {
                        int count = Math.Min(pendingFrames.Count, startPrebufferFrames);
                        for (int i = 0; i < count; i++)
                            ReleaseOldestFrameLocked();
                        // Released frames can all turn out stale and produce no samples, so
                        // priming depends on samples actually appearing.
                        playbackPrimed = samples.Count > 0;
                    }
                }
                else
                {
                    // Once primed, frames are released while output is below target, while more
                    // than ReorderFrames are pending, or once the oldest has been held
                    // MaxReorderHoldSeconds; otherwise they wait briefly for late lower sequences.
                    while (pendingFrames.Count > 0 &&
                           (samples.Count < targetPlaybackSamples ||
                            pendingFrames.Count > ReorderFrames ||
                            now - pendingFrames[0].ArrivedAt >= MaxReorderHoldSeconds))
                        ReleaseOldestFrameLocked();
                }

                shouldPlay = playbackPrimed && samples.Count > 0;
            }
            if (shouldPlay && !source.isPlaying)
                source.Play();
        }

        private void ReleaseOldestFrameLocked()
        {
            if (pendingFrames.Count == 0)
                return;
            BufferedVoiceFrame frame = pendingFrames[0];
            pendingFrames.RemoveAt(0);
            // A frame can become stale while pending if a later sequence was released first, for
            // example by the hold timeout.
            if (releasedSequenceInitialized && !IsSequenceNewer(frame.Sequence, lastReleasedSequence))
                return;

            int frameDurationMs = frame.Codec == CodecMuLawLegacy25
                ? LegacyFrameDurationMs
                : FrameDurationMs;
            int concealedFrames = 0;
            if (releasedSequenceInitialized && frame.Timestamp != 0 &&
                lastReleasedTimestamp != 0)
            {
                // The unchecked difference handles timestamp wraparound. Concealment is added only
                // when the gap exceeds 1.5 frame durations and is at most FrameSamples; with 20 ms
                // frames, a 60 ms gap gives (60 + 10) / 20 - 1 = 2 concealed frames, a 40 ms gap
                // gives 1, and the result is capped at 4.
                int timestampGapMs = unchecked((int)(frame.Timestamp - lastReleasedTimestamp));
                int minimumLossGapMs = frameDurationMs + (frameDurationMs / 2);
                if (timestampGapMs > minimumLossGapMs && timestampGapMs <= FrameSamples)
                {
                    concealedFrames = Math.Min(4,
                        Math.Max(0, (timestampGapMs + (frameDurationMs / 2)) / frameDurationMs - 1));
                }
            }

            if (frame.Codec == CodecOpus20)
            {
                // Switching to Opus from another codec resets the decoder so its state from an
                // earlier Opus run is not carried over.
                if (lastReleasedCodec != 0 && lastReleasedCodec != CodecOpus20)
                    ResetOpusDecoder();
                for (int i = 0; i < concealedFrames; i++)
                {
                    // Only the frame just before this packet can come from the packet's in-band
                    // forward error correction; earlier missing frames use packet-loss
                    // concealment.
                    bool usedInbandFec = i == concealedFrames - 1 &&
                        DecodeOpusFrameLocked(frame.Payload, true);
                    if (!usedInbandFec)
                        DecodeOpusPlcFrameLocked();
                }
                // A failed decode still queues one frame of silence, so timing stays steady.
                if (!DecodeOpusFrameLocked(frame.Payload, false))
                    EnqueueSilenceFrameLocked(FrameSamples);
            }
            else
            {
                int concealedSamples = frame.Codec == CodecMuLawLegacy25
                    ? LegacyFrameSamples : FrameSamples;
                // Mu-law has no concealment of its own, so missing frames become silence of the
                // codec's frame length.
                for (int i = 0; i < concealedFrames; i++)
                    EnqueueSilenceFrameLocked(concealedSamples);
                DecodeMuLawFrameLocked(frame.Payload);
            }
            lastReleasedSequence = frame.Sequence;
            lastReleasedTimestamp = frame.Timestamp;
            lastReleasedCodec = frame.Codec;
            releasedSequenceInitialized = true;
            // Trimming after each release keeps latency bounded when frames are released faster
            // than they are played.
            TrimSampleBacklogLocked();
        }

        private void DecodeMuLawFrameLocked(byte[] payload)
        {
            for (int i = 0; i < payload.Length; i++)
                samples.Enqueue(VoiceClient.MuLawToLinear(payload[i]));
        }

        private bool DecodeOpusFrameLocked(byte[] payload, bool fec)
        {
            if (!EnsureOpusDecoder())
                return false;
            // The buffer holds one 20 ms frame; a result above that length is treated as failure.
            float[] decoded = new float[FrameSamples];
            try
            {
                int decodedSamples = OpusCodecNative.Decode(opusDecoder, payload,
                    payload.Length, decoded, fec);
                if (decodedSamples <= 0 || decodedSamples > decoded.Length)
                    return false;
                for (int i = 0; i < decodedSamples; i++)
                    samples.Enqueue(decoded[i]);
                return true;
            }
            catch (Exception ex)
            {
                HandleOpusDecoderFailure(ex);
                return false;
            }
        }

        private void DecodeOpusPlcFrameLocked()
        {
            if (!EnsureOpusDecoder())
            {
                EnqueueSilenceFrameLocked(FrameSamples);
                return;
            }
            float[] decoded = new float[FrameSamples];
            try
            {
                // A null payload with zero length asks the decoder to synthesize a concealment
                // frame.
                int decodedSamples = OpusCodecNative.Decode(opusDecoder, null, 0,
                    decoded, false);
                if (decodedSamples <= 0 || decodedSamples > decoded.Length)
                {
                    EnqueueSilenceFrameLocked(FrameSamples);
                    return;
                }
                for (int i = 0; i < decodedSamples; i++)
                    samples.Enqueue(decoded[i]);
            }
            catch (Exception ex)
            {
                HandleOpusDecoderFailure(ex);
                EnqueueSilenceFrameLocked(FrameSamples);
            }
        }

        private bool EnsureOpusDecoder()
        {
            if (opusDecoder != IntPtr.Zero)
                return true;
            try
            {
                // A failed creation leaves the handle at zero, so each later decode attempt tries
                // to create it again.
                opusDecoder = OpusCodecNative.CreateDecoder(SampleRate);
                Debug.Log("CCVoice Opus decoder ready " + OpusCodecNative.Version());
                return true;
            }
            catch (Exception ex)
            {
                HandleOpusDecoderFailure(ex);
                return false;
            }
        }

        private void ResetOpusDecoder()
        {
            if (opusDecoder == IntPtr.Zero)
                return;
            try
            {
                OpusCodecNative.ResetDecoder(opusDecoder);
            }
            catch (Exception ex)
            {
                HandleOpusDecoderFailure(ex);
            }
        }

        /// <summary>
        /// The decoder is destroyed on any failure so the next use recreates it; only the first
        /// failure is logged.
        /// </summary>
        private void HandleOpusDecoderFailure(Exception ex)
        {
            OpusCodecNative.DestroyDecoder(ref opusDecoder);
            if (!opusDecoderFailureLogged)
            {
                opusDecoderFailureLogged = true;
                Debug.Log("CCVoice Opus decoder unavailable: " + ex.Message);
            }
        }

        private void EnqueueSilenceFrameLocked(int count)
        {
            for (int i = 0; i < count; i++)
                samples.Enqueue(0.0f);
        }

        private void TrimSampleBacklogLocked()
        {
            bool trimmed = false;
            // Drops whole frames from the front until at most MaxBufferedSamples remain; 5000
            // samples become 4760.
            while (samples.Count > MaxBufferedSamples)
            {
                int dropCount = Math.Min(FrameSamples, samples.Count);
                for (int i = 0; i < dropCount; i++)
                    samples.Dequeue();
                trimmed = true;
            }
            if (trimmed)
            {
                // After a cut, the next sample fades in from silence to avoid a click at the
                // discontinuity.
                audioHadSamples = false;
                fadeInRemaining = AudioFadeSamples;
                fadeOutRemaining = 0;
                lastOutputSample = 0.0f;
            }
        }

        private void ResetAudioSmoothingLocked()
        {
            audioHadSamples = false;
            fadeInRemaining = 0;
            fadeOutRemaining = 0;
            fadeOutStart = 0.0f;
            lastOutputSample = 0.0f;
        }

        private static float ApplyVoiceGain(float sample, float gain)
        {
            // Gain can exceed 1 through VoiceMakeupGain, so the result is clamped; 0.8 at gain 1.6
            // gives 1.28, clamped to 1.0.
            float amplified = sample * gain;
            if (amplified > 1.0f) return 1.0f;
            if (amplified < -1.0f) return -1.0f;
            return amplified;
        }

        private static bool IsSequenceBefore(uint left, uint right)
        {
            // Signed difference gives wraparound-safe ordering; 1 compared with 0xFFFFFFFF yields
            // +2, so 1 counts as newer.
            return unchecked((int)(left - right)) < 0;
        }

        private static bool IsSequenceNewer(uint value, uint reference)
        {
            return unchecked((int)(value - reference)) > 0;
        }

        private void TouchActivity()
        {
            lastActivityAt = Time.realtimeSinceStartup;
        }

        private struct BufferedVoiceFrame
        {
            public uint Sequence;
            public uint Timestamp;
            public float ArrivedAt;
            public byte Codec;
            public byte[] Payload;

            public BufferedVoiceFrame(uint sequence, uint timestamp, float arrivedAt,
                byte codec, byte[] payload)
            {
                Sequence = sequence;
                Timestamp = timestamp;
                ArrivedAt = arrivedAt;
                Codec = codec;
                Payload = payload;
            }
        }

        /// <summary>
        /// Falls back from name to auth id, then actor id, then a fixed label, so the list row
        /// always shows some text.
        /// </summary>
        private string SafeDisplayName()
        {
            if (DisplayName != null && DisplayName.Length > 0)
                return DisplayName;
            if (AuthId > 0)
                return "ID " + AuthId;
            if (ActorId > 0)
                return "Actor " + ActorId;
            return "Voice";
        }

        private void OnAudioRead(float[] data)
        {
            // Records the largest block requested so Update can size the prebuffer to the audio
            // thread's real demand.
            if (data.Length > audioCallbackSamples)
                audioCallbackSamples = data.Length;
            // Gain is read once per block so one block never mixes two gain values.
            float gain = outputGain;
            lock (sampleLock)
            {
                // Muted output is written as zeros and the queue is emptied, even between Update's
                // checks.
                if (mutedForAudio)
                {
                    samples.Clear();
                    ResetAudioSmoothingLocked();
                    for (int i = 0; i < data.Length; i++)
                        data[i] = 0.0f;
                    return;
                }
                for (int i = 0; i < data.Length; i++)
                {
                    if (samples.Count > 0)
                    {
                        float sample = samples.Dequeue();
                        // On the first sample after a gap, a fade-in starts: factors run 0, 1/48,
                        // ... 47/48 over AudioFadeSamples samples.
                        if (!audioHadSamples)
                        {
                            audioHadSamples = true;
                            fadeInRemaining = AudioFadeSamples;
                            fadeOutRemaining = 0;
                        }
                        if (fadeInRemaining > 0)
                        {
                            sample *= 1.0f - ((float)fadeInRemaining / (float)AudioFadeSamples);
                            fadeInRemaining--;
                        }
                        lastOutputSample = sample;
                        data[i] = ApplyVoiceGain(sample, gain);
                    }
                    else
                    {
                        // On underrun, the last pre-gain sample ramps to zero over
                        // AudioFadeSamples samples instead of dropping abruptly.
                        if (audioHadSamples)
                        {
                            audioHadSamples = false;
                            fadeOutRemaining = AudioFadeSamples;
                            fadeOutStart = lastOutputSample;
                        }
                        if (fadeOutRemaining > 0)
                        {
                            data[i] = ApplyVoiceGain(fadeOutStart *
                                ((float)fadeOutRemaining / (float)AudioFadeSamples), gain);
                            fadeOutRemaining--;
                        }
                        else
                        {
                            data[i] = 0.0f;
                            lastOutputSample = 0.0f;
                        }
                    }
                }
            }
        }
    }
}
