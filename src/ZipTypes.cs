/// <summary>
/// These are internal, so only this assembly can implement or call them.
/// </summary>
internal interface IStateSource
{
    bool IsReady();

    object GetValue();

    void Reset();
}

internal interface IStateHolder
{
    IStateSource GetState();
}

internal interface IInitializable
{
    void Initialize();
}

internal interface IValueSource<T> : IStateSource, IInitializable
{
    /// <summary>
    /// new hides the object-returning GetValue. Callers holding an IStateSource get the untyped
    /// one, so implementers must supply both.
    /// </summary>
    new T GetValue();
}

internal interface ITypedStateHolder<T> : IStateHolder
{
    /// <summary>
    /// This hides IStateHolder.GetState in the same way; both must be implemented.
    /// </summary>
    new IValueSource<T> GetState();
}

internal interface IBufferStream
{
    long GetLength();

    void Flush();

    void Write(int value);

    void Write(byte[] buffer);

    void Write(byte[] buffer, int offset, int count);
}

internal interface IStringCodec
{
    string Encode(string value);

    string Decode(string value);
}

internal interface ILicenseChecker
{
    bool IsValid(string value);
}

/// <summary>
/// These numbers are the compression method codes stored in ZIP headers and must not be renumbered.
/// </summary>
internal enum CompressionMethod
{
    Stored = 0,
    Deflated = 8,
    Deflate64 = 9,
    BZip2 = 12,
    WinZipAES = 99,
}

/// <summary>
/// An entry of an archive, as handed to an <see cref="EntryHandler"/>.
/// </summary>
internal sealed class ArchiveEntry
{
}

/// <summary>
/// The source that an archive entry is read from.
/// </summary>
internal sealed class EntrySource
{
}

/// <summary>
/// The data of an item event.
/// </summary>
internal class ItemEventArgs : System.EventArgs
{
}

/// <summary>
/// The data of a result event.
/// </summary>
internal class ResultEventArgs : System.EventArgs
{
}

/// <summary>
/// The data of a progress event.
/// </summary>
internal class ProgressEventArgs : System.EventArgs
{
}

internal delegate void EntryHandler(ArchiveEntry entry, EntrySource source, string name);

internal delegate void ItemEventHandler(object sender, ItemEventArgs e);

/// <summary>
/// This has the same signature as ItemEventHandler but is a distinct delegate type. One cannot be
/// assigned to the other without wrapping.
/// </summary>
internal delegate void StatusEventHandler(object sender, ItemEventArgs e);

internal delegate void ResultEventHandler(object sender, ResultEventArgs e);

internal delegate void ProgressEventHandler(object sender, ProgressEventArgs e);

internal sealed class ZipConstants
{
    public static readonly int[] ValueTable;
    public static readonly int MinValue;
    public static readonly int MaxValue;
    public static readonly int StepSize;
    public static readonly int Offset;
    public static readonly int Limit;
    public static readonly int Mask;
    public static readonly int Shift;
    public static readonly int Threshold;
    public static readonly int Capacity;
    public static readonly int Scale;
}

/// <summary>
/// Public static mutable fields are shared across the process, so any writer changes them for every
/// reader.
/// </summary>
internal class LookupTables
{
    public static int Bits;
    public static int[] Codes;
    public static int[] Lengths;
    public static int[] Offsets;
    public static int[] Extras;
    public static int[] Masks;
}
