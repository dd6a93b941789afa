/*
 * Runs a bank or ban page in a separate hidden host process and shows it in the game by sharing a
 * named memory mapping with that process. Show launches the host with a mapping name unique to
 * each launch. Each Update Tick waits for the mapping, checks its header, and then exchanges data
 * through fixed byte offsets: the requested size, a ring of input records, purchase commands,
 * economy request and response buffers, and BGRA pixel frames checked by sequence numbers read
 * before and after each copy. Draw, reached through DrawCurrent during IMGUI, paints the latest
 * frame and forwards keyboard and mouse events. While a legacy modal is open, pointer input is
 * released and frames are not read.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace CCGameUiRuntime
{
    public sealed class OffscreenOverlay : MonoBehaviour
    {
        /// <summary>
        /// Header values the host must publish at offsets 0, 4, 8 and 12; TryOpenMapping rejects
        /// the mapping if any of them differs.
        /// </summary>
        private const int Magic = 0x49554343;
        private const int Version = 3;
        private const int MaxWidth = 4096;
        private const int MaxHeight = 2160;
        /// <summary>
        /// The input ring holds 64 records of 24 bytes starting at offset 64, so it ends exactly at
        /// byte 64 + 64 × 24 = 1600, where the request block begins.
        /// </summary>
        private const int InputRecordCount = 64;
        private const int InputRecordSize = 24;
        private const int InputRecordsOffset = 64;
        /// <summary>
        /// The request block holds a sequence at 1600, a length at 1604, and up to 8192 bytes of
        /// data from 1608, ending at 9800, below the response block at 10000.
        /// </summary>
        private const int RequestWriteSequenceOffset = 1600;
        private const int RequestLengthOffset = 1604;
        private const int RequestDataOffset = 1608;
        private const int RequestDataCapacity = 8192;
        /// <summary>
        /// The response block holds a sequence at 10000, a length at 10004, and up to 50000 bytes
        /// from 10008, ending at 60008, below the pixel data at 65536.
        /// </summary>
        private const int ResponseWriteSequenceOffset = 10000;
        private const int ResponseLengthOffset = 10004;
        private const int ResponseDataOffset = 10008;
        private const int ResponseDataCapacity = 50000;
        /// <summary>
        /// Pixel rows start at 65536; a full 4096 × 2160 frame at 4 bytes per pixel takes
        /// 35,389,440 bytes from here.
        /// </summary>
        private const int PixelDataOffset = 0x00010000;
        /// <summary>
        /// Access mask passed both to OpenFileMapping and to MapViewOfFile, so the view can be read
        /// and written.
        /// </summary>
        private const uint FileMapAllAccess = 0x000F001F;

        /// <summary>
        /// The single shared instance; set in Awake, so every static entry point acts on whichever
        /// component woke last.
        /// </summary>
        private static OffscreenOverlay _instance;

        private string _page = "";
        /// <summary>
        /// Newline-joined content of the current page, kept only so Show can tell a repeat call
        /// from a change.
        /// </summary>
        private string _payload = "";
        private string _mapName = "";
        /// <summary>
        /// The latest economy request text from the host, held until TryTakeBankEconomyRequest
        /// takes it.
        /// </summary>
        private string _economyRequest = "";
        private IntPtr _mappingHandle = IntPtr.Zero;
        private IntPtr _view = IntPtr.Zero;
        private Process _process;
        private Texture2D _texture;
        private int _textureWidth;
        private int _textureHeight;
        /// <summary>
        /// Sequence of the last frame that was applied, so the same frame is not uploaded twice.
        /// </summary>
        private int _lastFrameSequence;
        /// <summary>
        /// Count of input records written; each new record takes the next value, and the ring slot
        /// is derived from it.
        /// </summary>
        private int _inputSequence;
        private int _lastRequestedWidth;
        private int _lastRequestedHeight;
        private int _lastMouseX;
        private int _lastMouseY;
        /// <summary>
        /// The latest positive purchase command read from the host; 0 means nothing is pending.
        /// </summary>
        private int _purchaseCommand;
        private int _lastEconomyRequestSequence;
        private int _economyResponseSequence;
        /// <summary>
        /// Time of the next allowed OpenFileMapping attempt and the time after which the launch is
        /// given up.
        /// </summary>
        private float _nextMapAttempt;
        private float _mapDeadline;
        private bool _visible;
        private bool _frameReady;
        private bool _mousePositionSent;
        /// <summary>
        /// True once pointer buttons have been released for the current legacy modal, so the
        /// release is sent only once per modal.
        /// </summary>
        private bool _legacyModalInputSuppressed;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr OpenFileMapping(uint desiredAccess, bool inheritHandle, string name);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr MapViewOfFile(
            IntPtr mapping,
            uint desiredAccess,
            uint offsetHigh,
            uint offsetLow,
            UIntPtr bytesToMap);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool UnmapViewOfFile(IntPtr address);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Prefers the first host name and falls back to the legacy one. If neither exists it still
        /// returns the first path, so the caller's existence check logs that path.
        /// </summary>
        internal static string ResolveHostExecutable(string gameDir)
        {
            string root = System.IO.Path.Combine(gameDir, "CCGameUi");
            string offscreen = System.IO.Path.Combine(root, "ContraCity.UIHost.exe");
            if (System.IO.File.Exists(offscreen))
            {
                return offscreen;
            }

            string legacy = System.IO.Path.Combine(root, "CCGameUi.exe");
            return System.IO.File.Exists(legacy) ? legacy : offscreen;
        }

        public static bool ShowBan(
            string nickname,
            string reason,
            string until,
            string message)
        {
            // The joined text is used only for the repeat check in Show; the host receives each
            // field base64-encoded in its own argument.
            string payload =
                (nickname ?? "") + "\n" +
                (reason ?? "") + "\n" +
                (until ?? "") + "\n" +
                (message ?? "");
            string args =
                " --nickname-b64 " + QuoteArg(ToBase64(nickname)) +
                " --reason-b64 " + QuoteArg(ToBase64(reason)) +
                " --until-b64 " + QuoteArg(ToBase64(until)) +
                " --message-b64 " + QuoteArg(ToBase64(message));
            return Ensure().Show("ban", payload, args);
        }

        public static bool ShowBank(string tab)
        {
            return ShowBank(tab, "");
        }

        public static bool ShowBank(string tab, string focus)
        {
            // Any tab other than "actions" or "cases", including null, becomes "bank".
            string normalized = tab == "actions" ? "actions" :
                tab == "cases" ? "cases" : "bank";
            string safeFocus = focus ?? "";
            string args =
                " --tab " + normalized +
                " --focus-b64 " + QuoteArg(ToBase64(safeFocus));
            return Ensure().Show("bank", normalized + "\n" + safeFocus, args);
        }

        public static bool IsBankVisible
        {
            get
            {
                return _instance != null && _instance._visible &&
                    _instance._page == "bank";
            }
        }

        /// <summary>
        /// A command is handed out once: it is cleared after a successful take, and nothing is
        /// returned unless the bank page is showing.
        /// </summary>
        public static bool TryTakeBankPurchase(out int command)
        {
            command = 0;
            if (_instance == null || !_instance._visible ||
                _instance._page != "bank")
            {
                return false;
            }

            command = _instance._purchaseCommand;
            if (command <= 0)
            {
                return false;
            }

            _instance._purchaseCommand = 0;
            return true;
        }

        /// <summary>
        /// Same take-once rule as TryTakeBankPurchase, applied to the pending request text.
        /// </summary>
        public static bool TryTakeBankEconomyRequest(out string request)
        {
            request = "";
            if (_instance == null || !_instance._visible ||
                _instance._page != "bank")
            {
                return false;
            }

            request = _instance._economyRequest;
            if (string.IsNullOrEmpty(request))
            {
                return false;
            }

            _instance._economyRequest = "";
            return true;
        }

        /// <summary>
        /// Responses are dropped while the bank page is not visible; otherwise they go straight to
        /// the response block of the mapping.
        /// </summary>
        public static void SubmitBankEconomyResponse(string response)
        {
            if (_instance == null || !_instance._visible ||
                _instance._page != "bank")
            {
                return;
            }

            _instance.WriteEconomyResponse(response);
        }

        /// <summary>
        /// Draw issues GUI calls, so this must run during an IMGUI pass; it returns false until a
        /// frame for the requested page has been applied.
        /// </summary>
        public static bool DrawCurrent(bool ban)
        {
            if (_instance == null)
            {
                return false;
            }
            return _instance.Draw(ban ? "ban" : "bank");
        }

        public static void HideBan()
        {
            if (_instance != null && _instance._page == "ban")
            {
                _instance.CloseInternal(true, true);
            }
        }

        public static void CloseBank()
        {
            if (_instance != null && _instance._page == "bank")
            {
                _instance.CloseInternal(true, true);
            }
        }

        /// <summary>
        /// Creates the bridge object on first use and keeps it across scene loads. AddComponent
        /// runs Awake, which sets _instance before this method returns.
        /// </summary>
        private static OffscreenOverlay Ensure()
        {
            if (_instance == null)
            {
                var go = new GameObject("CCGameUiOffscreenBridge");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _instance = go.AddComponent<OffscreenOverlay>();
            }
            return _instance;
        }

        private void Awake()
        {
            _instance = this;
        }

        private void Update()
        {
            Tick();
        }

        /// <summary>
        /// Passes true to both flags, so the host is asked to close and is also killed if it is
        /// still running.
        /// </summary>
        private void OnApplicationQuit()
        {
            CloseInternal(true, true);
        }

        /// <summary>
        /// Showing the same page with the same payload while the host runs is a no-op. Any other
        /// call closes the current host without killing it and starts a fresh one.
        /// </summary>
        private bool Show(string page, string payload, string extraArguments)
        {
            if (_visible && _page == page && _payload == payload && ProcessIsRunning())
            {
                return true;
            }

            string gameDir =
                System.IO.Path.GetDirectoryName(Application.dataPath);
            string exe = ResolveHostExecutable(gameDir);
            string hostDir = System.IO.Path.GetDirectoryName(exe);
            if (!System.IO.File.Exists(exe))
            {
                Debug.LogError("[CCUI] off-screen CEF host is missing: " + exe);
                return false;
            }

            // Sets the close flag in the old mapping so the previous host can exit on its own
            // before its view is released.
            CloseInternal(true, false);
            try
            {
                var current = Process.GetCurrentProcess();
                // Combining the game's process id with a new GUID gives each launch its own
                // mapping name, so a stale host cannot be mistaken for the new one.
                _mapName = "CCGameUi_" + current.Id + "_" +
                    System.Guid.NewGuid().ToString("N");
                var startInfo = new ProcessStartInfo
                {
                    FileName = exe,
                    WorkingDirectory = hostDir,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    Arguments =
                        "--page " + page +
                        " --owner-pid " + current.Id +
                        " --ipc " + _mapName +
                        " --width " + Math.Max(320, Screen.width) +
                        " --height " + Math.Max(240, Screen.height) +
                        extraArguments,
                };
                // Every per-session counter is reset here so sequence checks start from zero for
                // the new host. _inputSequence is re-read from the host once the mapping opens.
                _process = Process.Start(startInfo);
                _page = page;
                _payload = payload;
                _visible = _process != null;
                _frameReady = false;
                _lastFrameSequence = 0;
                _inputSequence = 0;
                _lastRequestedWidth = 0;
                _lastRequestedHeight = 0;
                _lastMouseX = 0;
                _lastMouseY = 0;
                _mousePositionSent = false;
                _legacyModalInputSuppressed = false;
                _lastEconomyRequestSequence = 0;
                _economyResponseSequence = 0;
                _economyRequest = "";
                _nextMapAttempt = 0f;
                // The host gets 10 seconds of real time to create the mapping before
                // TryOpenMapping gives up.
                _mapDeadline = Time.realtimeSinceStartup + 10.0f;
                return _visible;
            }
            catch (Exception ex)
            {
                Debug.LogError(
                    "[CCUI] failed to start off-screen CEF host: " + ex.Message);
                CloseInternal(true, false);
                return false;
            }
        }

        /// <summary>
        /// Runs once per frame. The order matters: liveness first, then mapping setup, then the
        /// host's close flag, and only then data exchange, so that nothing reads a view that is not
        /// open.
        /// </summary>
        private void Tick()
        {
            if (!_visible)
            {
                return;
            }
            if (!ProcessIsRunning())
            {
                // The host exited by itself. Its view is released without setting the close flag
                // or killing anything.
                CCBankRuntime.BankNet.HostGone(_process);
                CloseInternal(false, false);
                return;
            }

            if (_view == IntPtr.Zero)
            {
                TryOpenMapping();
                return;
            }

            try
            {
                // A nonzero value at offset 36 is the host's own close signal, and the bridge
                // shuts down without killing the host.
                if (ReadInt(36) != 0)
                {
                    CloseInternal(false, false);
                    return;
                }

                WriteRequestedSize();
                bool popupOpen =
                    CCGameSafetyRuntime.UiSafety.LegacyModalIsOpen();
                if (popupOpen)
                {
                    SuppressCefPointerForLegacyModal();
                }
                else
                {
                    ResumeCefPointerAfterLegacyModal();
                    ForwardMouseMoveFromInput();
                }
                // Commands and requests are read even while a popup is open; only frame reads
                // stop, so the last applied frame stays on screen.
                ReadPurchaseCommand();
                ReadEconomyRequest();
                if (!popupOpen)
                {
                    ReadLatestFrame();
                }
            }
            catch (Exception ex)
            {
                // Any read or write failure on the view ends the session and asks the host to
                // close.
                Debug.LogWarning(
                    "[CCUI] shared frame transport failed: " + ex.Message);
                CloseInternal(true, false);
            }
        }

        /// <summary>
        /// Polled from Tick at most every 0.05 s, which allows about 200 attempts within the 10 s
        /// deadline.
        /// </summary>
        private void TryOpenMapping()
        {
            if (Time.realtimeSinceStartup < _nextMapAttempt)
            {
                return;
            }
            _nextMapAttempt = Time.realtimeSinceStartup + 0.05f;
            _mappingHandle = OpenFileMapping(
                FileMapAllAccess,
                false,
                _mapName);
            if (_mappingHandle == IntPtr.Zero)
            {
                if (Time.realtimeSinceStartup > _mapDeadline)
                {
                    Debug.LogWarning(
                        "[CCUI] off-screen CEF mapping did not appear in time");
                    CloseInternal(true, false);
                }
                return;
            }

            // A size of zero maps the whole mapping, so the fixed offsets up to the pixel area
            // must fall inside whatever the host created.
            _view = MapViewOfFile(
                _mappingHandle,
                FileMapAllAccess,
                0,
                0,
                UIntPtr.Zero);
            if (_view == IntPtr.Zero)
            {
                CloseHandle(_mappingHandle);
                _mappingHandle = IntPtr.Zero;
                return;
            }
            if (ReadInt(0) != Magic || ReadInt(4) != Version ||
                ReadInt(8) != MaxWidth || ReadInt(12) != MaxHeight)
            {
                Debug.LogWarning(
                    "[CCUI] rejected incompatible off-screen CEF mapping");
                CloseInternal(true, false);
                return;
            }
            // Starts numbering after the host's current input sequence so new records are not
            // taken as already seen; a negative value is treated as 0.
            _inputSequence = Math.Max(0, ReadInt(44));
            WriteRequestedSize();
        }

        /// <summary>
        /// Writes only on change. Show zeroes the last values, so the first call after a mapping
        /// opens always writes. For example, a 5120 × 2880 screen requests 4096 × 2160, and a 200 ×
        /// 100 window requests 320 × 240.
        /// </summary>
        private void WriteRequestedSize()
        {
            int width = Mathf.Clamp(Screen.width, 320, MaxWidth);
            int height = Mathf.Clamp(Screen.height, 240, MaxHeight);
            if (width == _lastRequestedWidth &&
                height == _lastRequestedHeight)
            {
                return;
            }
            WriteInt(52, width);
            WriteInt(56, height);
            _lastRequestedWidth = width;
            _lastRequestedHeight = height;
        }

        private void ReadPurchaseCommand()
        {
            if (_page != "bank")
            {
                return;
            }

            // Writing 0 back after reading clears the slot so each command is taken once. A
            // command not yet taken is overwritten by a newer one.
            int command = ReadInt(60);
            if (command > 0)
            {
                WriteInt(60, 0);
                _purchaseCommand = command;
            }
        }

        private void ReadEconomyRequest()
        {
            if (_page != "bank")
            {
                return;
            }

            // The sequence is read before and after copying the data. If it changed in between,
            // the host rewrote the block mid-copy, and the request is read again next tick because
            // _lastEconomyRequestSequence is left unchanged.
            int firstSequence = ReadInt(RequestWriteSequenceOffset);
            if (firstSequence <= 0 ||
                firstSequence == _lastEconomyRequestSequence)
            {
                return;
            }

            int length = ReadInt(RequestLengthOffset);
            if (length <= 0 || length > RequestDataCapacity)
            {
                // A bad length marks this sequence as seen so the same request is not retried
                // every tick.
                _lastEconomyRequestSequence = firstSequence;
                return;
            }

            var bytes = new byte[length];
            Marshal.Copy(
                Add(_view, RequestDataOffset),
                bytes,
                0,
                length);
            Thread.MemoryBarrier();
            int secondSequence = ReadInt(RequestWriteSequenceOffset);
            if (firstSequence != secondSequence)
            {
                return;
            }

            _lastEconomyRequestSequence = secondSequence;
            string request = Encoding.UTF8.GetString(bytes);
            if (!string.IsNullOrEmpty(request))
            {
                _economyRequest = request;
            }
        }

        /// <summary>
        /// Empty responses and responses over 50000 UTF-8 bytes are dropped without notice.
        /// </summary>
        private void WriteEconomyResponse(string response)
        {
            if (_view == IntPtr.Zero)
            {
                return;
            }

            byte[] bytes = Encoding.UTF8.GetBytes(response ?? "");
            if (bytes.Length <= 0 ||
                bytes.Length > ResponseDataCapacity)
            {
                return;
            }

            // Wrapping past int.MaxValue would give a value ≤ 0, which readers treat as no data,
            // so numbering restarts at 1.
            int sequence = _economyResponseSequence + 1;
            if (sequence <= 0) sequence = 1;
            _economyResponseSequence = sequence;
            Marshal.Copy(
                bytes,
                0,
                Add(_view, ResponseDataOffset),
                bytes.Length);
            // Data and length are written before the barrier and the sequence after it, so a
            // reader that sees the new sequence finds the data complete.
            WriteInt(ResponseLengthOffset, bytes.Length);
            Thread.MemoryBarrier();
            WriteInt(ResponseWriteSequenceOffset, sequence);
        }

        private void ReadLatestFrame()
        {
            // A zero at offset 32 means no frame is published yet.
            if (ReadInt(32) == 0)
            {
                return;
            }
            int firstSequence = ReadInt(28);
            // An odd sequence is treated as a write in progress, and 0 as no frame yet; either
            // case, like an unchanged sequence, skips the read.
            if (firstSequence == 0 || (firstSequence & 1) != 0 ||
                firstSequence == _lastFrameSequence)
            {
                return;
            }

            int width = ReadInt(16);
            int height = ReadInt(20);
            int stride = ReadInt(24);
            // Only tightly packed 4-byte pixels are accepted. For example, a 1280-wide frame must
            // report a stride of 5120.
            if (width < 1 || height < 1 ||
                width > MaxWidth || height > MaxHeight ||
                stride != width * 4)
            {
                return;
            }

            int byteCount = checked(stride * height);
            // The texture is rebuilt only when the frame size changes; the old one is destroyed
            // first so it does not leak.
            if (_texture == null || _textureWidth != width || _textureHeight != height)
            {
                if (_texture != null)
                {
                    UnityEngine.Object.Destroy(_texture);
                }
                _texture = new Texture2D(
                    width,
                    height,
                    TextureFormat.BGRA32,
                    false);
                _texture.filterMode = FilterMode.Bilinear;
                _texture.wrapMode = TextureWrapMode.Clamp;
                _textureWidth = width;
                _textureHeight = height;
            }

            _texture.LoadRawTextureData(Add(_view, PixelDataOffset), byteCount);
            Thread.MemoryBarrier();
            int secondSequence = ReadInt(28);
            // If the sequence moved or went odd during the copy, Apply is skipped, so the torn
            // data is never uploaded and the frame is read again next tick.
            if (firstSequence != secondSequence || (secondSequence & 1) != 0)
            {
                return;
            }

            _texture.Apply(false, false);
            _lastFrameSequence = secondSequence;
            _frameReady = true;
        }

        /// <summary>
        /// Polls the mouse each Update so hover reaches the host even when no IMGUI mouse event
        /// fires. Input.mousePosition counts y from the bottom, so y is flipped. For example, on a
        /// 1920 × 1080 screen with a 1280 × 720 frame, pointer (960, 270) becomes (640, 540).
        /// </summary>
        private void ForwardMouseMoveFromInput()
        {
            if (_page != "bank" || _view == IntPtr.Zero ||
                CCGameSafetyRuntime.UiSafety.LegacyModalIsOpen())
            {
                return;
            }

            int targetWidth = Math.Max(1, _textureWidth > 0 ? _textureWidth : Screen.width);
            int targetHeight = Math.Max(1, _textureHeight > 0 ? _textureHeight : Screen.height);

            Vector3 p = Input.mousePosition;
            float screenWidth = Math.Max(1f, Screen.width);
            float screenHeight = Math.Max(1f, Screen.height);
            int mouseX = Mathf.Clamp(
                Mathf.RoundToInt(p.x * targetWidth / screenWidth),
                0,
                targetWidth - 1);
            int mouseY = Mathf.Clamp(
                Mathf.RoundToInt((Screen.height - p.y) * targetHeight / screenHeight),
                0,
                targetHeight - 1);
            // A move is sent only when the mapped position changes, or when no position has been
            // sent since the last reset.
            if (_mousePositionSent && mouseX == _lastMouseX && mouseY == _lastMouseY)
            {
                return;
            }

            QueueInput(1, mouseX, mouseY, 0, 0);
            _lastMouseX = mouseX;
            _lastMouseY = mouseY;
            _mousePositionSent = true;
        }

        private void SuppressCefPointerForLegacyModal()
        {
            if (_legacyModalInputSuppressed || _view == IntPtr.Zero)
            {
                return;
            }

            int targetWidth = Math.Max(1, _textureWidth > 0 ? _textureWidth : Screen.width);
            int targetHeight = Math.Max(1, _textureHeight > 0 ? _textureHeight : Screen.height);
            Vector3 p = Input.mousePosition;
            int mouseX = Mathf.Clamp(
                Mathf.RoundToInt(p.x * targetWidth / Math.Max(1f, Screen.width)),
                0,
                targetWidth - 1);
            int mouseY = Mathf.Clamp(
                Mathf.RoundToInt((Screen.height - p.y) * targetHeight / Math.Max(1f, Screen.height)),
                0,
                targetHeight - 1);
            // Type 3 is the button-up record. Sending it for buttons 0, 1 and 2 at the current
            // pointer position keeps the host from holding a pressed button while the modal takes
            // input.
            QueueInput(3, mouseX, mouseY, 0, 0);
            QueueInput(3, mouseX, mouseY, 1, 0);
            QueueInput(3, mouseX, mouseY, 2, 0);
            _legacyModalInputSuppressed = true;
            UnityEngine.Debug.Log(
                "[CCUI] legacy popup suspended background pointer and frames");
        }

        private void ResumeCefPointerAfterLegacyModal()
        {
            if (!_legacyModalInputSuppressed)
            {
                return;
            }
            _legacyModalInputSuppressed = false;
            // Clearing this forces the next poll to resend the pointer position even if the
            // pointer has not moved.
            _mousePositionSent = false;
            UnityEngine.Debug.Log(
                "[CCUI] legacy popup resumed background pointer and frames");
        }

        private bool Draw(string expectedPage)
        {
            if (!_visible || _page != expectedPage)
            {
                return false;
            }
            if (_frameReady && _texture != null)
            {
                Color old = GUI.color;
                GUI.color = Color.white;
                // The texture-coordinate rect runs v from 1 down to 0, which flips the image
                // vertically so the first row of the buffer appears at the top.
                GUI.DrawTextureWithTexCoords(
                    new Rect(0, 0, Screen.width, Screen.height),
                    _texture,
                    new Rect(0, 1, 1, -1),
                    true);
                GUI.color = old;
            }
            ForwardAndConsumeInput();
            return _frameReady;
        }

        /// <summary>
        /// Turns the current IMGUI event into an input record and consumes it. Key events are
        /// always consumed, even when they map to nothing, so the game's own GUI does not act on
        /// them while the page is shown.
        /// </summary>
        private void ForwardAndConsumeInput()
        {
            Event current = Event.current;
            if (current == null)
            {
                return;
            }
            if (CCGameSafetyRuntime.UiSafety.LegacyModalIsOpen())
            {
                SuppressCefPointerForLegacyModal();
                return;
            }
            if ((current.type == EventType.KeyDown ||
                 current.type == EventType.KeyUp) &&
                _view != IntPtr.Zero)
            {
                int virtualKey = WindowsVirtualKey(
                    current.keyCode,
                    current.character);
                // Text is sent only on key-down and only for printable characters; control
                // characters below 32 and DEL (127) carry just the virtual key.
                int character = current.type == EventType.KeyDown &&
                    current.character >= 32 && current.character != 127
                    ? current.character
                    : 0;
                if (virtualKey != 0 || character != 0)
                {
                    // Key records reuse the pointer slots: the virtual key goes in x, the
                    // character in y and the modifier flags in the button field.
                    QueueInput(
                        current.type == EventType.KeyDown ? 5 : 6,
                        virtualKey,
                        character,
                        CefKeyModifiers(current),
                        0);
                }
                current.Use();
                return;
            }

            int type = 0;
            int button = 0;
            int delta = 0;
            if (current.type == EventType.MouseMove ||
                current.type == EventType.MouseDrag)
            {
                type = 1;
            }
            else if (current.type == EventType.MouseDown)
            {
                type = 2;
            }
            else if (current.type == EventType.MouseUp)
            {
                type = 3;
            }
            else if (current.type == EventType.ScrollWheel)
            {
                type = 4;
                // One Unity scroll unit becomes 120 with the sign reversed. For example, delta.y =
                // 1 is sent as -120.
                delta = -Mathf.RoundToInt(current.delta.y * 120f);
            }
            if (type != 0 && _view != IntPtr.Zero)
            {
                int targetWidth = Math.Max(1, _textureWidth > 0 ? _textureWidth : Screen.width);
                int targetHeight = Math.Max(1, _textureHeight > 0 ? _textureHeight : Screen.height);
                // Event.mousePosition already counts y from the top, so unlike the Update poll no
                // flip is applied here.
                int mouseX = Mathf.Clamp(
                    Mathf.RoundToInt(current.mousePosition.x * targetWidth / Math.Max(1f, Screen.width)),
                    0,
                    targetWidth - 1);
                int mouseY = Mathf.Clamp(
                    Mathf.RoundToInt(current.mousePosition.y * targetHeight / Math.Max(1f, Screen.height)),
                    0,
                    targetHeight - 1);
                QueueInput(type, mouseX, mouseY, current.button, delta);
            }

            if (current.isMouse || current.type == EventType.ScrollWheel)
            {
                current.Use();
            }
        }

        /// <summary>
        /// Maps Unity key codes to Windows virtual-key codes. Digits, letters and keypad digits use
        /// ranges (KeyCode.C gives 0x43, Keypad5 gives 0x65). Other keys fall back to the typed
        /// character, and anything else gives 0.
        /// </summary>
        private static int WindowsVirtualKey(KeyCode keyCode, char character)
        {
            if (keyCode >= KeyCode.Alpha0 && keyCode <= KeyCode.Alpha9)
                return 0x30 + keyCode - KeyCode.Alpha0;
            if (keyCode >= KeyCode.A && keyCode <= KeyCode.Z)
                return 0x41 + keyCode - KeyCode.A;
            if (keyCode >= KeyCode.Keypad0 && keyCode <= KeyCode.Keypad9)
                return 0x60 + keyCode - KeyCode.Keypad0;
            switch (keyCode)
            {
                case KeyCode.Backspace: return 0x08;
                case KeyCode.Tab: return 0x09;
                case KeyCode.Return:
                case KeyCode.KeypadEnter: return 0x0D;
                case KeyCode.Escape: return 0x1B;
                case KeyCode.Space: return 0x20;
                case KeyCode.PageUp: return 0x21;
                case KeyCode.PageDown: return 0x22;
                case KeyCode.End: return 0x23;
                case KeyCode.Home: return 0x24;
                case KeyCode.LeftArrow: return 0x25;
                case KeyCode.UpArrow: return 0x26;
                case KeyCode.RightArrow: return 0x27;
                case KeyCode.DownArrow: return 0x28;
                case KeyCode.Insert: return 0x2D;
                case KeyCode.Delete: return 0x2E;
            }
            if (character >= '0' && character <= '9') return 0x30 + character - '0';
            if (character >= 'a' && character <= 'z') return 0x41 + character - 'a';
            if (character >= 'A' && character <= 'Z') return 0x41 + character - 'A';
            return 0;
        }

        /// <summary>
        /// Packs the modifier state into bit flags: caps lock 1, shift 2, control 4 and alt 8, plus
        /// 0x200 for keypad digit keys.
        /// </summary>
        private static int CefKeyModifiers(Event current)
        {
            int flags = 0;
            if ((current.modifiers & EventModifiers.CapsLock) != 0) flags |= 1;
            if ((current.modifiers & EventModifiers.Shift) != 0) flags |= 2;
            if ((current.modifiers & EventModifiers.Control) != 0) flags |= 4;
            if ((current.modifiers & EventModifiers.Alt) != 0) flags |= 8;
            if (current.keyCode >= KeyCode.Keypad0 && current.keyCode <= KeyCode.Keypad9)
                flags |= 0x200;
            return flags;
        }

        /// <summary>
        /// Fields are written before the barrier and the record's sequence after it, so the host
        /// sees a record only once it is complete. Sequence 1 uses slot 0 at offset 64, sequence 2
        /// uses offset 88, and sequence 65 reuses offset 64.
        /// </summary>
        private void QueueInput(
            int type,
            int x,
            int y,
            int button,
            int delta)
        {
            int sequence = _inputSequence + 1;
            if (sequence <= 0) sequence = 1;
            int index = (sequence - 1) % InputRecordCount;
            int offset = InputRecordsOffset + index * InputRecordSize;
            WriteInt(offset + 4, type);
            WriteInt(offset + 8, x);
            WriteInt(offset + 12, y);
            WriteInt(offset + 16, button);
            WriteInt(offset + 20, delta);
            Thread.MemoryBarrier();
            WriteInt(offset, sequence);
            // The latest sequence is also published at offset 44, the same slot TryOpenMapping
            // reads to seed numbering.
            WriteInt(44, sequence);
            _inputSequence = sequence;
        }

        private bool ProcessIsRunning()
        {
            try
            {
                // Any exception from the process object counts as not running.
                return _process != null && !_process.HasExited;
            }
            catch
            {
                return false;
            }
        }

        private void CloseInternal(bool requestClientClose, bool killProcess)
        {
            // The value returned by BankNet.Orphan decides whether the host is killed, replacing
            // the value the caller passed.
            killProcess = CCBankRuntime.BankNet.Orphan(_view, killProcess);
            if (_view != IntPtr.Zero && requestClientClose)
            {
                // The close flag can only be set while the view is still mapped, so it comes
                // before UnmapViewOfFile; a failed write is ignored so cleanup continues.
                try { WriteInt(40, 1); } catch { }
            }
            if (_view != IntPtr.Zero)
            {
                UnmapViewOfFile(_view);
                _view = IntPtr.Zero;
            }
            if (_mappingHandle != IntPtr.Zero)
            {
                CloseHandle(_mappingHandle);
                _mappingHandle = IntPtr.Zero;
            }
            // Kill and Dispose failures are ignored so the remaining state is still reset.
            try
            {
                if (_process != null)
                {
                    if (killProcess && !_process.HasExited)
                    {
                        _process.Kill();
                    }
                    _process.Dispose();
                }
            }
            catch { }
            _process = null;
            if (_texture != null)
            {
                UnityEngine.Object.Destroy(_texture);
                _texture = null;
            }
            _textureWidth = 0;
            _textureHeight = 0;
            _lastFrameSequence = 0;
            _lastMouseX = 0;
            _lastMouseY = 0;
            _mousePositionSent = false;
            _legacyModalInputSuppressed = false;
            _purchaseCommand = 0;
            _lastEconomyRequestSequence = 0;
            _economyResponseSequence = 0;
            _economyRequest = "";
            _visible = false;
            _frameReady = false;
            _page = "";
            _payload = "";
            _mapName = "";
        }

        private int ReadInt(int offset)
        {
            return Marshal.ReadInt32(Add(_view, offset));
        }

        private void WriteInt(int offset, int value)
        {
            Marshal.WriteInt32(Add(_view, offset), value);
        }

        /// <summary>
        /// Uses 64-bit arithmetic so offsets added to a high view address do not overflow.
        /// </summary>
        private static IntPtr Add(IntPtr pointer, int offset)
        {
            return new IntPtr(pointer.ToInt64() + offset);
        }

        private static string ToBase64(string value)
        {
            if (value == null) value = "";
            // Inputs longer than 4096 characters are cut to 4096 before encoding, which bounds the
            // length of each command-line argument.
            if (value.Length > MaxWidth) value = value.Substring(0, MaxWidth);
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
        }

        /// <summary>
        /// Wraps the value in double quotes and escapes any quote inside with a backslash.
        /// </summary>
        private static string QuoteArg(string value)
        {
            return "\"" + (value ?? "").Replace("\"", "\\\"") + "\"";
        }
    }
}
