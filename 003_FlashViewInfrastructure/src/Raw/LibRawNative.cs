/*
 * Declares P/Invoke bindings to the LibRaw C API, where the handle returned by libraw_init is
 * passed to every later call on the same image. The static constructor installs a DLL import
 * resolver before any of these imports is first called. On AVX2 CPUs the resolver tries to load
 * libraw-avx2.dll. Otherwise, or if that load fails, it returns zero so the normal search for
 * libraw.dll applies. ErrorText turns LibRaw error codes into readable text.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics.X86;

namespace FlashView.Infrastructure.Raw;

/// <summary>
/// Anbindung an die LibRaw-C-API (<c>libraw.dll</c>). Auf CPUs mit AVX2 wird, falls vorhanden,
/// eine AVX2-spezialisierte Variante der DLL geladen.
/// </summary>
internal static class LibRawNative
{
    private const string Dll = "libraw.dll";

    // --- C-API ---
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint libraw_init(uint flags);

    /// <summary>
    /// CharSet.Unicode marshals the path as a UTF-16 wide string, which the wide-char open function
    /// expects, so non-ASCII paths reach LibRaw intact.
    /// </summary>
    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern int libraw_open_wfile(nint handle, string path);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int libraw_unpack(nint handle);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void libraw_close(nint handle);

    /// <summary>
    /// The returned pointer refers to a string owned by the library; it is only read by ErrorText
    /// and never freed here.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint libraw_strerror(int errorcode);   // const char*

    // --- Abmessungen ---
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int  libraw_get_iheight(nint handle);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int  libraw_get_iwidth(nint handle);

    // --- Farb-Info ---
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern float libraw_get_cam_mul(nint handle, int index);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern float libraw_get_pre_mul(nint handle, int index);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern float libraw_get_rgb_cam(nint handle, int index1, int index2);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint libraw_get_iparams(nint handle);  // libraw_iparams_t*

    // --- Verarbeitungsparameter ---
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void libraw_set_user_mul(nint handle, int index, float val);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void libraw_set_output_color(nint handle, int value);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void libraw_set_output_bps(nint handle, int value);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void libraw_set_demosaic(nint handle, int value);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void libraw_set_no_auto_bright(nint handle, int value);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void libraw_set_gamma(nint handle, int index, float value);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void libraw_set_highlight(nint handle, int value);

    // ---- Verarbeitung & Ergebnis ----
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int libraw_unpack_thumb(nint handle);

    /// <summary>
    /// A non-null result is a library-allocated buffer that has to be released through
    /// libraw_dcraw_clear_mem; errc carries the error code when the result is null.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint libraw_dcraw_make_mem_thumb(nint handle, out int errc);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int libraw_dcraw_process(nint handle);

    /// <summary>
    /// The returned memory starts with a header laid out like ProcessedImageHeader, with pixel data
    /// directly after it.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint libraw_dcraw_make_mem_image(nint handle, out int errc);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void libraw_dcraw_clear_mem(nint img);

    static LibRawNative()
    {
        // AVX2-spezialisiertes LibRaw liegt als zusaetzliche DLL daneben.
        // Auf CPUs ohne AVX2 greift der Resolver NICHT ein.
        NativeLibrary.SetDllImportResolver(
            typeof(LibRawNative).Assembly,
            (name, _, _) =>
            {
                // The resolver runs for every DllImport in this assembly, so any other library
                // name is handed back to default loading by returning zero.
                if (!name.Equals(Dll, StringComparison.OrdinalIgnoreCase))
                    return IntPtr.Zero;
                if (Avx2.IsSupported)
                {
                    // Only the application base directory is checked, not the system search path.
                    var specialized = Path.Combine(AppContext.BaseDirectory, "libraw-avx2.dll");
                    if (File.Exists(specialized) &&
                        NativeLibrary.TryLoad(specialized, out var handle))
                        return handle;
                }
                // Also reached when the AVX2 file exists but TryLoad fails.
                return IntPtr.Zero; // Fallback: Standard libraw.dll
            });
    }

    /// <summary>
    /// If LibRaw returns a null pointer, PtrToStringAnsi yields null and the fallback text
    /// containing the numeric code is used.
    /// </summary>
    public static string ErrorText(int code)
        => Marshal.PtrToStringAnsi(libraw_strerror(code)) ?? $"LibRaw-Fehler {code}";

    /// <summary>
    /// The field order and sizes must match the C header: 4 + 4×2 + 4 = 16 bytes. Pixels therefore
    /// begin at offset 16, and an 8-bit, 3-colour 6000×4000 image has DataSize 72,000,000.
    /// </summary>
    public struct ProcessedImageHeader
    {
        public int Type;
        public ushort Height, Width, Colors, Bits;
        public uint DataSize;
    }
}
