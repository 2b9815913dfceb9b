/*
 * Captures a rectangle of one monitor by running a short Windows.Graphics.Capture session. Capture
 * creates a Direct3D 11 device, wraps it for WinRT and builds a capture item for the monitor
 * handle. It waits for the first frame while the reader's own windows are excluded, then copies
 * the requested region into a CPU-readable staging texture and converts it to a 24-bit bitmap. Raw
 * COM pointers are held as IntPtr and called through vtable slots; each one obtained is released
 * in a finally block, so success, failure and cancellation free the same resources.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using LorvoLix.Core.Capture;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using WinRT;

namespace LorvoLix.App.Platform;

/// <summary>
/// Captures a monitor through Windows.Graphics.Capture and crops the
/// requested rectangle out of the frame.
///
/// <para>
/// A capture session is opened for each capture and closed again once the
/// first frame has been read.
/// </para>
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.18362.0")]
internal static class WindowsGraphicsCapturer
{
    public static bool IsAvailable
    {
        get
        {
            // The probe result is cached after the first read, so a failed probe is never retried.
            if (_available is null) _available = Probe();
            return _available.Value;
        }
    }

    private static bool? _available;

    /// <summary>
    /// Asks <see cref="CaptureFallback"/> whether the OS build and
    /// <c>GraphicsCaptureSession.IsSupported</c> allow capture; any failure
    /// counts as unavailable.
    /// </summary>
    private static bool Probe()
    {
        try
        {
            // Any exception, such as a missing WinRT type, counts as no support and is logged.
            return CaptureFallback.WgcUsable(Environment.OSVersion.Version.Build,
                GraphicsCaptureSession.IsSupported());
        }
        catch (Exception ex)
        {
            Diagnostics.Log("[capture] Windows.Graphics.Capture unavailable: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Captures one monitor and returns the crop.
    ///
    /// The frame covers the whole monitor, with the cursor hidden where the
    /// OS allows it; the crop is copied into a staging texture and read back.
    /// </summary>
    public static Bitmap Capture(Rectangle monitorPhysical, Rectangle physical, CancellationToken ct)
    {
        // The monitor is found from the centre of its physical bounds; MonitorDefaultToNearest
        // still yields a handle if that point falls in a gap between monitors.
        var hmonitor = MonitorFromPoint(new POINT
        {
            X = monitorPhysical.X + monitorPhysical.Width / 2,
            Y = monitorPhysical.Y + monitorPhysical.Height / 2
        },
        MonitorDefaultToNearest);
        if (hmonitor == IntPtr.Zero)
            throw new InvalidOperationException("WGC: no monitor for the capture rect.");

        // All raw pointers start at zero so the finally block releases only those actually
        // obtained.
        IntPtr device = IntPtr.Zero, context = IntPtr.Zero, staging = IntPtr.Zero, frameTexture = IntPtr.Zero;
        try
        {
            CreateD3DDevice(out device, out context);
            using var winrtDevice = WrapDevice(device);
            var item = CreateItemForMonitor(hmonitor);
            // One buffer sized to the monitor is enough because only the first frame is read; the
            // free-threaded pool lets this thread poll TryGetNextFrame directly.
            using var frames = Direct3D11CaptureFramePool.CreateFreeThreaded(
                winrtDevice, DirectXPixelFormat.B8G8R8A8UIntNormalized, 1, item.Size);
            using var session = frames.CreateCaptureSession(item);
            // Set before StartCapture.
            TryHideCursor(session);

            // Hide the reader's own windows for the duration of the grab.
            Direct3D11CaptureFrame frame;
            // The exclusion ends before the frame is processed, so the reader's windows are hidden
            // only while capture starts and the first frame is awaited.
            using (SelfCaptureExclusion.Begin())
            {
                session.StartCapture();
                var deadline = DateTime.UtcNow + FrameTimeout;
                // Polls every 10 ms. Cancellation throws OperationCanceledException, and no frame
                // within FrameTimeout (2 s) throws TimeoutException; either way the session and
                // pool are then disposed by their using declarations.
                while ((frame = frames.TryGetNextFrame()) is null)
                {
                    ct.ThrowIfCancellationRequested();
                    if (DateTime.UtcNow > deadline)
                        throw new TimeoutException("WGC: no frame arrived.");
                    Thread.Sleep(10);
                }
            }
            using (frame)
            {
                // The frame covers the monitor, so the crop is offset from its origin.
                var sourceX = Math.Max(0, physical.X - monitorPhysical.X);
                var sourceY = Math.Max(0, physical.Y - monitorPhysical.Y);
                var width = Math.Min(physical.Width, frame.ContentSize.Width - sourceX);
                var height = Math.Min(physical.Height, frame.ContentSize.Height - sourceY);
                // A rectangle starting at or beyond the frame's right or bottom edge leaves width
                // or height below 1 and is rejected before any texture is made.
                if (width < 1 || height < 1)
                    throw new InvalidOperationException("WGC: the capture rect is outside the frame.");

                // The surface wrapper is disposed at once; the texture pointer holds its own
                // reference, released in the finally block.
                using (var surface = frame.Surface)
                    frameTexture = TextureOf(surface);

                staging = CreateStagingTexture(device, width, height);
                // D3D11 boxes are half-open, so Right and Bottom are one past the last pixel;
                // Front 0 and Back 1 select the single depth slice of a 2D texture.
                var box = new D3D11_BOX
                {
                    Left = (uint)sourceX, Top = (uint)sourceY, Front = 0,
                    Right = (uint)(sourceX + width), Bottom = (uint)(sourceY + height), Back = 1
                };
                // ID3D11DeviceContext::CopySubresourceRegion is vtable slot 46
                VTable<CopySubresourceRegionFn>(context, 46)(context, staging, 0, 0, 0, 0, frameTexture, 0, ref box);

                return ReadBack(context, staging, width, height);
            }
        }
        finally
        {
            // Released in reverse order of acquisition, the device last.
            Release(staging);
            Release(frameTexture);
            Release(context);
            Release(device);
        }
    }

    /// <summary>
    /// Maps the readable staging texture and copies it into a 24-bit bitmap.
    /// The row pitch is normally wider than the width; each row is copied
    /// through its own scan line.
    /// </summary>
    private static Bitmap ReadBack(IntPtr context, IntPtr staging, int w, int h)
    {
        // ID3D11DeviceContext::Map is vtable slot 14
        Check(VTable<MapFn>(context, 14)(context, staging, 0, D3D11_MAP_READ, 0, out var mapped), "Map");
        // Map has already succeeded here, so the finally below always unmaps; a failing Map throws
        // from Check before the try and leaves nothing to undo.
        var bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
        try
        {
            var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, bmp.PixelFormat);
            try
            {
                // The two row buffers are reused for every line; for w = 3 the source row is 12
                // bytes and the packed row 9.
                var row = new byte[w * 4];
                var packed = new byte[w * 3];
                for (int y = 0; y < h; y++)
                {
                    // Source rows start RowPitch bytes apart, not w * 4, because the mapped rows
                    // may be padded.
                    Marshal.Copy(mapped.pData + y * (int)mapped.RowPitch, row, 0, row.Length);
                    // BGRA -> BGR: keep the byte order, drop the alpha byte.
                    for (int x = 0, o = 0; x < row.Length; x += 4, o += 3)
                    {
                        packed[o] = row[x + 0];
                        packed[o + 1] = row[x + 1];
                        packed[o + 2] = row[x + 2];
                    }
                    // Destination rows start Stride bytes apart; for w = 3 the 9 packed bytes go
                    // into a 12-byte stride and the padding is left untouched.
                    Marshal.Copy(packed, 0, data.Scan0 + y * data.Stride, packed.Length);
                }
            }
            finally
            {
                bmp.UnlockBits(data);
            }
            return bmp;
        }
        catch
        {
            // The half-filled bitmap is disposed before rethrowing, so the caller gets either a
            // complete bitmap or an exception.
            bmp.Dispose();
            throw;
        }
        finally
        {
            // ID3D11DeviceContext::Unmap is vtable slot 15
            VTable<UnmapFn>(context, 15)(context, staging, 0);
        }
    }

    private static void CreateD3DDevice(out IntPtr device, out IntPtr context)
    {
        // A null adapter with zero feature levels lets Direct3D choose the default adapter and
        // feature levels; the BGRA flag is requested on both attempts.
        var hr = D3D11CreateDevice(IntPtr.Zero, D3D_DRIVER_TYPE_HARDWARE, IntPtr.Zero, D3D11_CREATE_DEVICE_BGRA_SUPPORT, IntPtr.Zero, 0,
            D3D11_SDK_VERSION, out device, out _, out context);
        // Fall back to WARP when no hardware driver is usable.
        if (hr < 0)
            hr = D3D11CreateDevice(IntPtr.Zero, D3D_DRIVER_TYPE_WARP, IntPtr.Zero, D3D11_CREATE_DEVICE_BGRA_SUPPORT, IntPtr.Zero, 0,
                D3D11_SDK_VERSION, out device, out _, out context);
        // If both the hardware and WARP attempts fail, the last HRESULT is thrown.
        Check(hr, "D3D11CreateDevice");
    }

    private static IntPtr CreateStagingTexture(IntPtr device, int w, int h)
    {
        // A staging texture with CPU read access and no bind flags can be mapped for reading; its
        // format matches the frame pool's B8G8R8A8.
        var desc = new D3D11_TEXTURE2D_DESC
        {
            Width = (uint)w, Height = (uint)h, MipLevels = 1, ArraySize = 1,
            Format = DXGI_FORMAT_B8G8R8A8_UNORM, SampleCount = 1, SampleQuality = 0,
            Usage = D3D11_USAGE_STAGING, BindFlags = 0,
            CPUAccessFlags = D3D11_CPU_ACCESS_READ, MiscFlags = 0
        };
        // ID3D11Device::CreateTexture2D is vtable slot 5
        Check(VTable<CreateTexture2DFn>(device, 5)(device, ref desc, IntPtr.Zero, out var texture), "CreateTexture2D");
        // The caller owns the returned reference and must release it.
        return texture;
    }

    /// <summary>
    /// Wraps the device's DXGI interface into the WinRT IDirect3DDevice the
    /// capture frame pool takes.
    /// </summary>
    private static IDirect3DDevice WrapDevice(IntPtr d3dDevice)
    {
        // QueryInterface adds a reference to the DXGI interface; the finally blocks release it and
        // the intermediate device pointer whether or not wrapping succeeds.
        var iid = IID_IDXGIDevice;
        Check(Marshal.QueryInterface(d3dDevice, in iid, out var dxgiDevice), "QueryInterface(IDXGIDevice)");
        try
        {
            Check(CreateDirect3D11DeviceFromDXGIDevice(dxgiDevice, out var graphicsDevice),
                "CreateDirect3D11DeviceFromDXGIDevice");
            try
            {
                return MarshalInterface<IDirect3DDevice>.FromAbi(graphicsDevice);
            }
            finally
            {
                Marshal.Release(graphicsDevice);
            }
        }
        finally
        {
            Marshal.Release(dxgiDevice);
        }
    }

    private static IntPtr TextureOf(IDirect3DSurface surface)
    {
        // The surface's native pointer lets QueryInterface reach the DXGI access interface; it is
        // released in the finally block.
        var abi = MarshalInspectable<object>.FromManaged(surface);
        try
        {
            var iid = IID_IDirect3DDxgiInterfaceAccess;
            Check(Marshal.QueryInterface(abi, in iid, out var access), "QueryInterface(IDirect3DDxgiInterfaceAccess)");
            try
            {
                var textureIid = IID_ID3D11Texture2D;
                // Slot 3 follows the three IUnknown methods; the texture reference returned is
                // owned by the caller.
                Check(VTable<GetInterfaceFn>(access, 3)(access, ref textureIid, out var texture),
                    "GetInterface(ID3D11Texture2D)");
                return texture;
            }
            finally
            {
                Marshal.Release(access);
            }
        }
        finally
        {
            Marshal.Release(abi);
        }
    }

    private static GraphicsCaptureItem CreateItemForMonitor(IntPtr monitor)
    {
        // The class-name string lives only for the factory lookup and is deleted even when that
        // lookup fails.
        Check(WindowsCreateString("Windows.Graphics.Capture.GraphicsCaptureItem",
            (uint)"Windows.Graphics.Capture.GraphicsCaptureItem".Length, out var classId), "WindowsCreateString");
        IntPtr interop;
        try
        {
            var interopIid = IID_IGraphicsCaptureItemInterop;
            Check(RoGetActivationFactory(classId, ref interopIid, out interop), "RoGetActivationFactory");
        }
        finally
        {
            WindowsDeleteString(classId);
        }
        try
        {
            var itemIid = IID_IGraphicsCaptureItem;
            // Slot 4 follows the three IUnknown methods and CreateForWindow; CreateForMonitor
            // returns the capture item for the monitor handle.
            Check(VTable<CreateForMonitorFn>(interop, 4)(interop, monitor, ref itemIid, out var item),
                "CreateForMonitor");
            try
            {
                return GraphicsCaptureItem.FromAbi(item);
            }
            finally
            {
                Marshal.Release(item);
            }
        }
        finally
        {
            Marshal.Release(interop);
        }
    }

    /// <summary>
    /// Turns off IGraphicsCaptureSession2.IsCursorCaptureEnabled, reached
    /// through QueryInterface. A session that refuses the interface keeps the
    /// cursor.
    /// </summary>
    private static void TryHideCursor(GraphicsCaptureSession session)
    {
        // Older builds skip the call and keep the cursor in the frame.
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041)) return;
        var abi = MarshalInspectable<object>.FromManaged(session);
        try
        {
            var iid = IID_IGraphicsCaptureSession2;
            if (Marshal.QueryInterface(abi, in iid, out var v2) < 0) return;
            try
            {
                // Slot 7: put_IsCursorCaptureEnabled, after IUnknown, IInspectable and the getter.
                VTable<PutBoolFn>(v2, 7)(v2, 0);
            }
            finally
            {
                Marshal.Release(v2);
            }
        }
        catch (Exception ex)
        {
            // A failing call is logged and capture goes on with the cursor shown.
            Diagnostics.Log("[capture] could not hide the cursor from WGC: " + ex.Message);
        }
        finally
        {
            Marshal.Release(abi);
        }
    }

    private static T VTable<T>(IntPtr comObject, int slot) where T : Delegate
    {
        // Reads the object's vtable pointer, then the function pointer at slot times pointer size;
        // on 64-bit, slot 14 lies 112 bytes in.
        var vtable = Marshal.ReadIntPtr(comObject);
        var method = Marshal.ReadIntPtr(vtable, slot * IntPtr.Size);
        return Marshal.GetDelegateForFunctionPointer<T>(method);
    }

    private static void Check(int hr, string what)
    {
        // Negative HRESULTs are failures; the message carries the step name and the code in hex,
        // with the framework's exception for that code as the inner exception.
        if (hr < 0) throw new InvalidOperationException($"WGC: {what} failed (0x{hr:X8}).", Marshal.GetExceptionForHR(hr));
    }

    private static void Release(IntPtr comObject)
    {
        // Zero pointers are skipped, so cleanup can run over pointers that were never set.
        if (comObject != IntPtr.Zero) Marshal.Release(comObject);
    }

    /// <summary>
    /// Upper bound on the wait for the first frame in Capture.
    /// </summary>
    private static readonly TimeSpan FrameTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Interface ids passed to QueryInterface, GetInterface, CreateForMonitor and
    /// RoGetActivationFactory in the helpers above.
    /// </summary>
    private static readonly Guid IID_IDXGIDevice = new("54ec77fa-1377-44e6-8c32-88fd5f44c84c");
    private static readonly Guid IID_ID3D11Texture2D = new("6f15aaf2-d208-4e89-9ab4-489535d34f9c");
    private static readonly Guid IID_IDirect3DDxgiInterfaceAccess = new("a9b3d012-3df2-4ee3-b8d1-8695f457d3c1");
    private static readonly Guid IID_IGraphicsCaptureItemInterop = new("3628e81b-3cac-4c60-b7f4-23ce0e0c3356");
    private static readonly Guid IID_IGraphicsCaptureItem = new("79c3f95b-31f7-4ec2-a464-632ef5d30760");
    private static readonly Guid IID_IGraphicsCaptureSession2 = new("2c39ae40-7d2e-5044-804e-8b6799d4cf9e");

    private const int D3D_DRIVER_TYPE_HARDWARE = 1;
    private const int D3D_DRIVER_TYPE_WARP = 5;
    private const uint D3D11_CREATE_DEVICE_BGRA_SUPPORT = 0x20;
    private const uint D3D11_SDK_VERSION = 7;
    private const uint DXGI_FORMAT_B8G8R8A8_UNORM = 87;
    private const uint D3D11_USAGE_STAGING = 3;
    private const uint D3D11_CPU_ACCESS_READ = 0x00020000;
    private const uint MonitorDefaultToNearest = 0x00000002;
    private const int D3D11_MAP_READ = 1;

    /// <summary>
    /// Field order matches the Win32 POINT so it can be passed by value to MonitorFromPoint.
    /// </summary>
    private struct POINT { public int X; public int Y; }

    /// <summary>
    /// Field order mirrors the native struct, and the default sequential layout is what lets these
    /// structs be passed by ref or out to native calls.
    /// </summary>
    private struct D3D11_BOX
    {
        public uint Left, Top, Front, Right, Bottom, Back;
    }

    private struct D3D11_TEXTURE2D_DESC
    {
        public uint Width, Height, MipLevels, ArraySize, Format, SampleCount, SampleQuality,
            Usage, BindFlags, CPUAccessFlags, MiscFlags;
    }

    private struct D3D11_MAPPED_SUBRESOURCE
    {
        public IntPtr pData;
        public uint RowPitch, DepthPitch;
    }

    [DllImport("d3d11.dll")]
    private static extern int D3D11CreateDevice(IntPtr adapter, int driverType, IntPtr software, uint flags,
        IntPtr featureLevels, uint featureLevelCount, uint sdkVersion,
        out IntPtr device, out int featureLevel, out IntPtr immediateContext);

    [DllImport("d3d11.dll")]
    private static extern int CreateDirect3D11DeviceFromDXGIDevice(IntPtr dxgiDevice, out IntPtr graphicsDevice);

    [DllImport("combase.dll")]
    private static extern int RoGetActivationFactory(IntPtr activatableClassId, ref Guid iid, out IntPtr factory);

    [DllImport("combase.dll", CharSet = CharSet.Unicode)]
    private static extern int WindowsCreateString(string sourceString, uint length, out IntPtr hstring);

    [DllImport("combase.dll")]
    private static extern int WindowsDeleteString(IntPtr hstring);

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromPoint(POINT pt, uint flags);

    /// <summary>
    /// Each delegate takes the COM object itself as its first argument, as stdcall vtable calls
    /// require; CopySubresourceRegion and Unmap return nothing, so no HRESULT is checked for them.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void CopySubresourceRegionFn(IntPtr self, IntPtr dst, uint dstSubresource,
        uint dstX, uint dstY, uint dstZ, IntPtr src, uint srcSubresource, ref D3D11_BOX srcBox);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CreateTexture2DFn(IntPtr self, ref D3D11_TEXTURE2D_DESC desc, IntPtr initialData, out IntPtr texture);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int GetInterfaceFn(IntPtr self, ref Guid iid, out IntPtr result);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int MapFn(IntPtr self, IntPtr resource, uint subresource, int mapType, uint mapFlags, out D3D11_MAPPED_SUBRESOURCE mapped);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CreateForMonitorFn(IntPtr self, IntPtr monitor, ref Guid iid, out IntPtr result);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int PutBoolFn(IntPtr self, byte value);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void UnmapFn(IntPtr self, IntPtr resource, uint subresource);
}
