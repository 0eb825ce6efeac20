/*
 * Gives managed code owned handles to CoreFoundation objects and the conversions between them and
 * .NET values. CFRef pairs one handle with one CFRelease on Dispose, so whatever a Create or Copy
 * function returns is wrapped in one, while pointers from Get functions are borrowed and left
 * unwrapped. CF builds strings, data, arrays and dictionaries from managed values and reads
 * strings, bytes and string lists back, checking type IDs before treating a borrowed pointer as a
 * string or an array.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace GatedTunnel.MacOS;

/// <summary>Owns a CoreFoundation object; disposing releases it.</summary>
[SupportedOSPlatform("macos")]
public readonly struct CFRef : IDisposable
{
    /// <summary>
    /// CFRef is a struct, so copies share one handle; only one copy should be disposed, or the
    /// object is released twice.
    /// </summary>
    public CFRef(nint handle) => Handle = handle;

    public nint Handle { get; }

    public bool IsNull => Handle == nint.Zero;

    public static implicit operator nint(CFRef r) => r.Handle;

    public void Dispose()
    {
        // A zero handle, including default(CFRef), is skipped, so an empty placeholder can sit in
        // a using statement.
        if (Handle != nint.Zero) CF.CFRelease(Handle);
    }
}

/// <summary>
/// The slice of CoreFoundation the helpers need. Everything crosses as opaque
/// pointers.
/// </summary>
[SupportedOSPlatform("macos")]
public static class CF
{
    public const string Lib = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    /// <summary>
    /// Passed as the encoding argument in both directions, matching Encoding.UTF8 on the managed
    /// side.
    /// </summary>
    private const uint Utf8 = 0x08000100;

    [DllImport(Lib)]
    public static extern nint CFStringCreateWithCString(nint allocator, byte[] cString, uint encoding);

    [DllImport(Lib)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern unsafe bool CFStringGetCString(nint str, byte* buffer, nint bufferSize, uint encoding);

    [DllImport(Lib)]
    public static extern unsafe nint CFDataCreate(nint allocator, byte* bytes, nint length);

    [DllImport(Lib)]
    public static extern nint CFDataGetLength(nint data);

    [DllImport(Lib)]
    public static extern nint CFDataGetBytePtr(nint data);

    [DllImport(Lib)]
    public static extern unsafe nint CFArrayCreate(nint allocator, nint* values, nint count, nint callBacks);

    [DllImport(Lib)]
    public static extern unsafe nint CFDictionaryCreate(
        nint allocator, nint* keys, nint* values, nint count, nint keyCallBacks, nint valueCallBacks);

    [DllImport(Lib)]
    public static extern nint CFDictionaryGetValue(nint dict, nint key);

    [DllImport(Lib)]
    public static extern nint CFURLCopyFileSystemPath(nint url, nint pathStyle);

    [DllImport(Lib)]
    public static extern nint CFURLCreateWithFileSystemPath(nint allocator, nint filePath, nint pathStyle, bool isDirectory);

    [DllImport(Lib)]
    public static extern nint CFArrayGetCount(nint array);

    [DllImport(Lib)]
    public static extern nint CFArrayGetValueAtIndex(nint array, nint index);

    [DllImport(Lib)]
    public static extern nuint CFGetTypeID(nint cf);

    [DllImport(Lib)]
    public static extern nuint CFStringGetTypeID();

    [DllImport(Lib)]
    public static extern nuint CFArrayGetTypeID();

    [DllImport(Lib)]
    public static extern void CFRelease(nint cf);

    public static CFRef String(string s)
    {
        // The trailing NUL terminates the C string that CFStringCreateWithCString reads; a NUL
        // inside s would end the string early there.
        var bytes = Encoding.UTF8.GetBytes(s + '\0');
        var handle = CFStringCreateWithCString(nint.Zero, bytes, Utf8);
        return handle != nint.Zero ? new CFRef(handle) : throw new InvalidOperationException("CFStringCreateWithCString");
    }

    public static unsafe CFRef Data(ReadOnlySpan<byte> bytes)
    {
        fixed (byte* p = bytes)
        {
            // CoreFoundation copies the bytes, so the pinned span only has to live through this
            // call.
            var handle = CFDataCreate(nint.Zero, p, bytes.Length);
            return handle != nint.Zero ? new CFRef(handle) : throw new InvalidOperationException("CFDataCreate");
        }
    }

    public static unsafe CFRef StringArray(IReadOnlyList<string> values)
    {
        // Each element string is owned here only until the array exists; the array's callbacks
        // retain them, so the finally releases this side's references on success and failure
        // alike.
        var owned = new CFRef[values.Count];
        try
        {
            for (var i = 0; i < values.Count; i++) owned[i] = String(values[i]);
            // At least one slot is allocated even for an empty list, while CFArrayCreate is still
            // told a count of zero.
            var handles = stackalloc nint[Math.Max(values.Count, 1)];
            for (var i = 0; i < values.Count; i++) handles[i] = owned[i];
            // Export yields the address of the callbacks structure itself, which is what
            // CFArrayCreate takes.
            var arr = CFArrayCreate(nint.Zero, handles, values.Count, Export(Lib, "kCFTypeArrayCallBacks"));
            return arr != nint.Zero ? new CFRef(arr) : throw new InvalidOperationException("CFArrayCreate");
        }
        finally
        {
            foreach (var o in owned) o.Dispose();
        }
    }

    public static unsafe CFRef Dictionary(nint[] keys, nint[] values)
    {
        // The callers keep ownership of every handle passed in; the dictionary callbacks retain
        // each key and value, so the callers may release theirs afterwards.
        if (keys.Length != values.Length) throw new ArgumentException("keys and values differ in length");
        fixed (nint* k = keys)
        fixed (nint* v = values)
        {
            var dict = CFDictionaryCreate(
                nint.Zero, k, v, keys.Length,
                Export(Lib, "kCFTypeDictionaryKeyCallBacks"),
                Export(Lib, "kCFTypeDictionaryValueCallBacks"));
            return dict != nint.Zero ? new CFRef(dict) : throw new InvalidOperationException("CFDictionaryCreate");
        }
    }

    public static unsafe string ToString(nint cfString)
    {
        // A string whose UTF-8 form plus the terminating NUL exceeds 4096 bytes makes
        // CFStringGetCString return false, and this method then throws.
        var buffer = new byte[4096];
        fixed (byte* p = buffer)
        {
            if (!CFStringGetCString(cfString, p, buffer.Length, Utf8))
                throw new InvalidOperationException("CFStringGetCString");
        }

        // The text ends at the first NUL; the fallback to the full buffer only applies if no NUL
        // was written.
        var nul = Array.IndexOf(buffer, (byte)0);
        return Encoding.UTF8.GetString(buffer, 0, nul < 0 ? buffer.Length : nul);
    }

    public static unsafe byte[] Bytes(nint cfData)
    {
        // The byte pointer is borrowed from the CFData, so the bytes are copied out while the
        // caller still holds the object.
        var length = CFDataGetLength(cfData);
        var bytes = new byte[length];
        new ReadOnlySpan<byte>((void*)CFDataGetBytePtr(cfData), (int)length).CopyTo(bytes);
        return bytes;
    }

    public static unsafe IReadOnlyList<string> Strings(nint cfArray)
    {
        var strings = new List<string>();
        // A null or non-array input yields an empty list rather than an error, and non-string
        // elements are skipped, so ["a", 5, "b"] gives ["a", "b"].
        if (cfArray == nint.Zero || CFGetTypeID(cfArray) != CFArrayGetTypeID()) return strings;
        var count = CFArrayGetCount(cfArray);
        for (nint i = 0; i < count; i++)
        {
            var item = CFArrayGetValueAtIndex(cfArray, i);
            if (item != nint.Zero && CFGetTypeID(item) == CFStringGetTypeID())
                strings.Add(ToString(item));
        }

        return strings;
    }

    public static string? StringValue(nint cfDict, string key)
    {
        using var k = String(key);
        var value = CFDictionaryGetValue(cfDict, k);
        // The value is borrowed from the dictionary, so it is neither wrapped nor released; a
        // missing key or a non-string value gives null.
        return value != nint.Zero && CFGetTypeID(value) == CFStringGetTypeID() ? ToString(value) : null;
    }

    public static IReadOnlyList<string>? StringsValue(nint cfDict, string key)
    {
        using var k = String(key);
        var value = CFDictionaryGetValue(cfDict, k);
        // A missing key gives null, but a present non-array value gives an empty list, because
        // Strings returns one for that case.
        return value == nint.Zero ? null : Strings(value);
    }

    public static nint Export(string library, string symbol)
    {
        // Returns the symbol's address, not its value; callers that need a structure's address
        // pass it directly.
        return NativeLibrary.GetExport(NativeLibrary.Load(library), symbol);
    }

    public static unsafe nint Constant(string library, string symbol)
    {
        // For symbols that are themselves pointer variables, this reads the pointer stored at that
        // address.
        return *(nint*)Export(library, symbol);
    }
}
