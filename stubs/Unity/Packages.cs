// Stand-in for the Unity packages Unity.Collections, Unity.Jobs, Unity.Burst and Unity.Profiling, and for
// UnityEngine.Profiling.Profiler (Unity engine), written from the game's calls. Jobs run synchronously
// in place, Burst attributes are ignored, profiler recorders are never valid.
using System;
using System.Buffers;
using System.Collections;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid = 0,
        None = 1,
        Temp = 2,
        TempJob = 3,
        Persistent = 4,
        AudioKernel = 5,
        Domain = 6,
        FirstUserIndex = 64,
    }

    public enum NativeArrayOptions
    {
        UninitializedMemory = 0,
        ClearMemory = 1,
    }

    public enum NativeLeakDetectionMode
    {
        Disabled = 1,
        Enabled = 2,
        EnabledWithStackTrace = 3,
    }

    public static class NativeLeakDetection
    {
        // Only remembered: managed arrays cannot leak.
        public static NativeLeakDetectionMode Mode { get; set; } = NativeLeakDetectionMode.Enabled;
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)]
    public sealed class ReadOnlyAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)]
    public sealed class WriteOnlyAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class NativeDisableParallelForRestrictionAttribute : Attribute { }

    /// A NativeArray backed by managed memory. Copies of the struct share the same storage, as in Unity.
    public struct NativeArray<T> : IDisposable, IEnumerable<T>, IEquatable<NativeArray<T>> where T : struct
    {
        Memory<T> memory;
        Allocator allocator;

        public NativeArray(T[] array, Allocator allocator)
        {
            if (array == null) throw new ArgumentNullException(nameof(array));
            CheckAllocator(allocator);
            memory = (T[])array.Clone();
            this.allocator = allocator;
        }

        public NativeArray(NativeArray<T> array, Allocator allocator)
        {
            CheckAllocator(allocator);
            memory = array.memory.ToArray();
            this.allocator = allocator;
        }

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length), "Length must be >= 0");
            CheckAllocator(allocator);
            memory = new T[length];
            this.allocator = allocator;
        }

        NativeArray(Memory<T> memory, Allocator allocator)
        {
            this.memory = memory;
            this.allocator = allocator;
        }

        static void CheckAllocator(Allocator allocator)
        {
            if (allocator <= Allocator.None)
                throw new ArgumentException("Allocator must be Temp, TempJob, Persistent or registered custom allocator", nameof(allocator));
        }

        public readonly int Length => memory.Length;

        public readonly bool IsCreated => allocator > Allocator.None;

        public T this[int index]
        {
            readonly get => memory.Span[index];
            set => memory.Span[index] = value;
        }

        public void Dispose()
        {
            memory = default;
            allocator = Allocator.Invalid;
        }

        public readonly T[] ToArray() => memory.ToArray();

        public readonly void CopyTo(T[] array)
        {
            if (array == null) throw new ArgumentNullException(nameof(array));
            if (array.Length != Length) throw new ArgumentException("source and destination length must be the same");
            memory.Span.CopyTo(array);
        }

        public readonly void CopyTo(NativeArray<T> array)
        {
            if (array.Length != Length) throw new ArgumentException("source and destination length must be the same");
            memory.Span.CopyTo(array.memory.Span);
        }

        public void CopyFrom(T[] array)
        {
            if (array == null) throw new ArgumentNullException(nameof(array));
            if (array.Length != Length) throw new ArgumentException("source and destination length must be the same");
            array.AsSpan().CopyTo(memory.Span);
        }

        public void CopyFrom(NativeArray<T> array) => array.CopyTo(this);

        public static void Copy(NativeArray<T> src, NativeArray<T> dst) => src.CopyTo(dst);

        public static void Copy(T[] src, NativeArray<T> dst) => dst.CopyFrom(src);

        public static void Copy(NativeArray<T> src, T[] dst) => src.CopyTo(dst);

        public readonly NativeArray<T> GetSubArray(int start, int length) => new NativeArray<T>(memory.Slice(start, length), allocator);

        public readonly ReadOnlySpan<T> AsReadOnlySpan() => memory.Span;

        public readonly Span<T> AsSpan() => memory.Span;

        /// Same-size reinterpretation, e.g. int as float.
        public readonly NativeArray<U> Reinterpret<U>() where U : struct
        {
            if (Unsafe.SizeOf<T>() != Unsafe.SizeOf<U>())
                throw new InvalidOperationException($"Types {typeof(T)} ({Unsafe.SizeOf<T>()} bytes) and {typeof(U)} ({Unsafe.SizeOf<U>()} bytes) must be the same size");
            return new NativeArray<U>(new CastMemory<T, U>(memory).Memory, allocator);
        }

        /// Reinterpretation to another element size; expectedTypeSize must be the size of T.
        public readonly NativeArray<U> Reinterpret<U>(int expectedTypeSize) where U : struct
        {
            if (expectedTypeSize != Unsafe.SizeOf<T>())
                throw new InvalidOperationException($"Type {typeof(T)} was expected to be {expectedTypeSize} but is {Unsafe.SizeOf<T>()} bytes");
            long bytes = (long)Length * expectedTypeSize;
            if (bytes % Unsafe.SizeOf<U>() != 0)
                throw new InvalidOperationException($"Types {typeof(T)} and {typeof(U)} cannot be reinterpreted over {Length} elements");
            return new NativeArray<U>(new CastMemory<T, U>(memory).Memory, allocator);
        }

        public readonly Enumerator GetEnumerator() => new Enumerator(this);
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public readonly bool Equals(NativeArray<T> other) => memory.Equals(other.memory);
        public override readonly bool Equals(object obj) => obj is NativeArray<T> other && Equals(other);
        public override readonly int GetHashCode() => memory.GetHashCode();
        public static bool operator ==(NativeArray<T> left, NativeArray<T> right) => left.Equals(right);
        public static bool operator !=(NativeArray<T> left, NativeArray<T> right) => !left.Equals(right);

        public struct Enumerator : IEnumerator<T>
        {
            readonly NativeArray<T> array;
            int index;

            public Enumerator(NativeArray<T> array)
            {
                this.array = array;
                index = -1;
            }

            public bool MoveNext() => ++index < array.Length;
            public void Reset() => index = -1;
            public T Current => array[index];
            object IEnumerator.Current => Current;
            public void Dispose() { }
        }
    }

    /// Views a Memory<TFrom> as Memory<TTo> over the same bytes (both blittable).
    internal sealed class CastMemory<TFrom, TTo> : MemoryManager<TTo> where TFrom : struct where TTo : struct
    {
        readonly Memory<TFrom> source;

        public CastMemory(Memory<TFrom> source)
        {
            // Unity only takes unmanaged element types; here reading the bytes of a struct that holds
            // references is allowed (e.g. a key kept in a byte[] by another stand-in), producing one is not.
            if (RuntimeHelpers.IsReferenceOrContainsReferences<TTo>())
                throw new InvalidOperationException($"Cannot reinterpret as {typeof(TTo)}: it is not an unmanaged type");
            this.source = source;
        }

        public override Span<TTo> GetSpan()
        {
            var span = source.Span;
            if (span.IsEmpty) return Span<TTo>.Empty;
            long bytes = (long)span.Length * Unsafe.SizeOf<TFrom>();
            return MemoryMarshal.CreateSpan(ref Unsafe.As<TFrom, TTo>(ref MemoryMarshal.GetReference(span)), (int)(bytes / Unsafe.SizeOf<TTo>()));
        }

        public override MemoryHandle Pin(int elementIndex = 0)
        {
            var handle = source.Pin();
            unsafe
            {
                return new MemoryHandle((byte*)handle.Pointer + (long)elementIndex * Unsafe.SizeOf<TTo>(), default, new SourcePin(handle));
            }
        }

        public override void Unpin() { }

        protected override void Dispose(bool disposing) { }

        sealed class SourcePin : IPinnable
        {
            MemoryHandle handle;
            public SourcePin(MemoryHandle handle) { this.handle = handle; }
            public MemoryHandle Pin(int elementIndex) => default;
            void IPinnable.Unpin() => handle.Dispose();
        }
    }

    [InlineArray(126)]
    internal struct FixedListBytes126
    {
        byte element0;
    }

    /// A list of unmanaged values held inline in 128 bytes (a 2-byte length and 126 bytes of data).
    public struct FixedList128Bytes<T> : IEnumerable<T> where T : unmanaged
    {
        ushort length;
        FixedListBytes126 buffer;

        static int Padding => Math.Max(0, Math.Min(6, (1 << BitOperations.TrailingZeroCount(Unsafe.SizeOf<T>())) - 2));

        public readonly int Capacity => (126 - Padding) / Unsafe.SizeOf<T>();

        public int Length
        {
            readonly get => length;
            set
            {
                if (value < 0 || value > Capacity)
                    throw new ArgumentOutOfRangeException(nameof(value), $"Length {value} is out of range in FixedList128Bytes<{typeof(T).Name}> of '{Capacity}' Capacity.");
                length = (ushort)value;
            }
        }

        public readonly bool IsEmpty => length == 0;

        public T this[int index]
        {
            readonly get
            {
                CheckIndex(index);
                ReadOnlySpan<byte> bytes = buffer;
                return MemoryMarshal.Read<T>(bytes.Slice(Padding + index * Unsafe.SizeOf<T>()));
            }
            set
            {
                CheckIndex(index);
                Span<byte> bytes = buffer;
                MemoryMarshal.Write(bytes.Slice(Padding + index * Unsafe.SizeOf<T>()), in value);
            }
        }

        readonly void CheckIndex(int index)
        {
            if ((uint)index >= (uint)length)
                throw new IndexOutOfRangeException($"Index {index} is out of range in FixedList128Bytes<{typeof(T).Name}> of '{length}' Length.");
        }

        public void Add(in T item)
        {
            if (length >= Capacity)
                throw new IndexOutOfRangeException($"Length {length + 1} is out of range in FixedList128Bytes<{typeof(T).Name}> of '{Capacity}' Capacity.");
            length++;
            this[length - 1] = item;
        }

        public void AddNoResize(in T item) => Add(item);

        public void Clear() => length = 0;

        public void RemoveAt(int index)
        {
            CheckIndex(index);
            for (int i = index; i < length - 1; i++) this[i] = this[i + 1];
            length--;
        }

        public void RemoveAtSwapBack(int index)
        {
            CheckIndex(index);
            this[index] = this[length - 1];
            length--;
        }

        public readonly T[] ToArray()
        {
            var result = new T[length];
            for (int i = 0; i < length; i++) result[i] = this[i];
            return result;
        }

        public readonly IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)ToArray()).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    [InlineArray(62)]
    internal struct FixedBytes62
    {
        byte element0;
    }

    /// A UTF-8 string of at most 61 bytes, held by value in 64 bytes (a 2-byte length and the bytes), so a struct
    /// holding it stays unmanaged and can be copied as raw memory.
    public struct FixedString64Bytes : IEquatable<FixedString64Bytes>, IComparable<FixedString64Bytes>
    {
        public const int UTF8MaxLengthInBytes = 61;
        ushort utf8LengthInBytes;
        FixedBytes62 bytes;

        // Text longer than 61 UTF-8 bytes is cut at a character boundary.
        public FixedString64Bytes(string source)
        {
            utf8LengthInBytes = 0;
            bytes = default;
            var utf8 = Encoding.UTF8.GetBytes(Truncate(source ?? ""));
            utf8.CopyTo((Span<byte>)bytes);
            utf8LengthInBytes = (ushort)utf8.Length;
        }

        static string Truncate(string s)
        {
            if (Encoding.UTF8.GetByteCount(s) <= UTF8MaxLengthInBytes) return s;
            int bytes = 0, i = 0;
            while (i < s.Length)
            {
                int step = char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]) ? 2 : 1;
                int size = Encoding.UTF8.GetByteCount(s.AsSpan(i, step));
                if (bytes + size > UTF8MaxLengthInBytes) break;
                bytes += size;
                i += step;
            }
            return s.Substring(0, i);
        }

        readonly byte[] Utf8
        {
            get
            {
                ReadOnlySpan<byte> all = bytes;
                return all.Slice(0, Math.Min((int)utf8LengthInBytes, UTF8MaxLengthInBytes)).ToArray();
            }
        }

        public readonly string Value => Encoding.UTF8.GetString(Utf8);
        public readonly int Length => Math.Min((int)utf8LengthInBytes, UTF8MaxLengthInBytes);
        public readonly int Capacity => UTF8MaxLengthInBytes;
        public readonly bool IsEmpty => utf8LengthInBytes == 0;

        public readonly byte[] ToUtf8Bytes() => Utf8;
        public static FixedString64Bytes FromUtf8Bytes(ReadOnlySpan<byte> bytes) => new FixedString64Bytes(Encoding.UTF8.GetString(bytes));

        public override readonly string ToString() => Value;
        public readonly bool Equals(FixedString64Bytes other) => Utf8.AsSpan().SequenceEqual(other.Utf8);
        public override readonly bool Equals(object obj) => obj is FixedString64Bytes other && Equals(other);
        public override readonly int GetHashCode() => Value.GetHashCode();
        public readonly int CompareTo(FixedString64Bytes other) => string.CompareOrdinal(Value, other.Value);
        public static bool operator ==(FixedString64Bytes a, FixedString64Bytes b) => a.Equals(b);
        public static bool operator !=(FixedString64Bytes a, FixedString64Bytes b) => !a.Equals(b);
        public static implicit operator FixedString64Bytes(string s) => new FixedString64Bytes(s);
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    public static class UnsafeUtility
    {
        public static int SizeOf<T>() where T : struct => System.Runtime.CompilerServices.Unsafe.SizeOf<T>();

        public static int AlignOf<T>() where T : struct
        {
            int size = System.Runtime.CompilerServices.Unsafe.SizeOf<T>();
            return Math.Min(8, size & -size);
        }

        public static bool IsUnmanaged<T>() => !RuntimeHelpers.IsReferenceOrContainsReferences<T>();

        public static bool IsBlittable<T>() where T : struct => !RuntimeHelpers.IsReferenceOrContainsReferences<T>();
    }
}

namespace Unity.Jobs
{
    public interface IJob
    {
        void Execute();
    }

    public interface IJobParallelFor
    {
        void Execute(int index);
    }

    /// Jobs run when scheduled, so every handle is already complete.
    public struct JobHandle : IEquatable<JobHandle>
    {
        public readonly bool IsCompleted => true;
        public void Complete() { }
        public static void ScheduleBatchedJobs() { }
        public static void CompleteAll(ref JobHandle job0, ref JobHandle job1) { }
        public static JobHandle CombineDependencies(JobHandle job0, JobHandle job1) => default;
        public static JobHandle CombineDependencies(JobHandle job0, JobHandle job1, JobHandle job2) => default;
        public static bool CheckFenceIsDependencyOrDidSyncFence(JobHandle jobHandle, JobHandle dependsOn) => true;
        public readonly bool Equals(JobHandle other) => true;
        public override readonly bool Equals(object obj) => obj is JobHandle;
        public override readonly int GetHashCode() => 0;
    }

    public static class IJobExtensions
    {
        public static JobHandle Schedule<T>(this T jobData, JobHandle dependsOn = default) where T : struct, IJob
        {
            jobData.Execute();
            return default;
        }

        public static void Run<T>(this T jobData) where T : struct, IJob => jobData.Execute();
    }

    public static class IJobParallelForExtensions
    {
        public static JobHandle Schedule<T>(this T jobData, int arrayLength, int innerloopBatchCount, JobHandle dependsOn = default)
            where T : struct, IJobParallelFor
        {
            for (int i = 0; i < arrayLength; i++) jobData.Execute(i);
            return default;
        }

        public static void Run<T>(this T jobData, int arrayLength) where T : struct, IJobParallelFor
        {
            for (int i = 0; i < arrayLength; i++) jobData.Execute(i);
        }
    }
}

namespace Unity.Burst
{
    public enum FloatMode
    {
        Default = 0,
        Strict = 1,
        Deterministic = 2,
        Fast = 3,
    }

    public enum FloatPrecision
    {
        Standard = 0,
        High = 1,
        Medium = 2,
        Low = 3,
    }

    /// Ignored: the code runs as ordinary .NET.
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Assembly)]
    public sealed class BurstCompileAttribute : Attribute
    {
        public BurstCompileAttribute() { }
        public BurstCompileAttribute(FloatPrecision floatPrecision, FloatMode floatMode)
        {
            FloatPrecision = floatPrecision;
            FloatMode = floatMode;
        }

        public FloatMode FloatMode { get; set; }
        public FloatPrecision FloatPrecision { get; set; }
        public bool CompileSynchronously { get; set; }
        public bool Debug { get; set; }
        public bool DisableSafetyChecks { get; set; }
        public bool DisableDirectCall { get; set; }
    }
}

namespace Unity.Profiling
{
    using Unity.Profiling.LowLevel;
    using Unity.Profiling.LowLevel.Unsafe;

    public readonly struct ProfilerCategory
    {
        readonly string name;

        public ProfilerCategory(string categoryName) { name = categoryName ?? ""; }

        public string Name => name ?? "";
        public override string ToString() => Name;

        public static ProfilerCategory Render => new ProfilerCategory("Render");
        public static ProfilerCategory Scripts => new ProfilerCategory("Scripts");
        public static ProfilerCategory Gui => new ProfilerCategory("GUI");
        public static ProfilerCategory Physics => new ProfilerCategory("Physics");
        public static ProfilerCategory Animation => new ProfilerCategory("Animation");
        public static ProfilerCategory Ai => new ProfilerCategory("AI");
        public static ProfilerCategory Audio => new ProfilerCategory("Audio");
        public static ProfilerCategory Video => new ProfilerCategory("Video");
        public static ProfilerCategory Particles => new ProfilerCategory("Particles");
        public static ProfilerCategory Lighting => new ProfilerCategory("Lighting");
        public static ProfilerCategory Network => new ProfilerCategory("Network");
        public static ProfilerCategory Loading => new ProfilerCategory("Loading");
        public static ProfilerCategory Vr => new ProfilerCategory("VR");
        public static ProfilerCategory Input => new ProfilerCategory("Input");
        public static ProfilerCategory Memory => new ProfilerCategory("Memory");
        public static ProfilerCategory VirtualTexturing => new ProfilerCategory("Virtual Texturing");
        public static ProfilerCategory FileIO => new ProfilerCategory("File IO");
        public static ProfilerCategory Internal => new ProfilerCategory("Internal");
    }

    public enum ProfilerMarkerDataUnit : byte
    {
        Undefined = 0,
        TimeNanoseconds = 1,
        Bytes = 2,
        Count = 3,
        Percent = 4,
        FrequencyHz = 5,
    }

    /// A named scope; timing is not collected.
    public readonly struct ProfilerMarker
    {
        readonly string name;

        public ProfilerMarker(string name) { this.name = name; }
        public ProfilerMarker(ProfilerCategory category, string name) { this.name = name; }

        public string Name => name;

        public void Begin() { }
        public void Begin(object contextUnityObject) { }
        public void End() { }
        public AutoScope Auto() => new AutoScope(this);

        public readonly struct AutoScope : IDisposable
        {
            readonly ProfilerMarker marker;
            internal AutoScope(ProfilerMarker marker) { this.marker = marker; marker.Begin(); }
            public void Dispose() => marker.End();
        }
    }

    [Flags]
    public enum ProfilerRecorderOptions
    {
        None = 0,
        StartImmediately = 1 << 0,
        KeepAliveDuringDomainReload = 1 << 1,
        CollectOnlyOnCurrentThread = 1 << 2,
        WrapAroundWhenCapacityReached = 1 << 3,
        SumAllSamplesInFrame = 1 << 4,
        GpuRecorder = 1 << 6,
        Default = WrapAroundWhenCapacityReached | SumAllSamplesInFrame,
    }

    public struct ProfilerRecorderSample
    {
        public long Value { get; internal set; }
        public long Count { get; internal set; }
    }

    /// No profiler counters exist here: every recorder is invalid and holds no samples.
    public struct ProfilerRecorder : IDisposable
    {
        public ProfilerRecorder(string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default) { }
        public ProfilerRecorder(string categoryName, string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default) { }
        public ProfilerRecorder(ProfilerCategory category, string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default) { }
        public ProfilerRecorder(ProfilerRecorderHandle statHandle, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default) { }

        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
            => new ProfilerRecorder(category, statName, capacity, options | ProfilerRecorderOptions.StartImmediately);

        public static ProfilerRecorder StartNew(ProfilerMarker marker, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
            => default;

        public readonly bool Valid => false;
        public readonly ProfilerMarkerDataType DataType => default;
        public readonly ProfilerMarkerDataUnit UnitType => ProfilerMarkerDataUnit.Undefined;
        public readonly bool IsRunning => false;
        public readonly bool WrappedAround => false;
        public readonly int Capacity => 0;
        public readonly int Count => 0;
        public readonly long CurrentValue => 0;
        public readonly double CurrentValueAsDouble => 0;
        public readonly long LastValue => 0;
        public readonly double LastValueAsDouble => 0;

        public void Start() { }
        public void Stop() { }
        public void Reset() { }

        public readonly ProfilerRecorderSample GetSample(int index) =>
            throw new ArgumentOutOfRangeException(nameof(index), "The recorder holds no samples.");

        public readonly void CopyTo(List<ProfilerRecorderSample> outSamples, bool reset = false) => outSamples?.Clear();

        public void Dispose() { }
    }
}

namespace Unity.Profiling.LowLevel
{
    public enum ProfilerMarkerDataType : byte
    {
        InstrumentationBlock = 1,
        Int32 = 2,
        UInt32 = 3,
        Int64 = 4,
        UInt64 = 5,
        Float = 6,
        Double = 7,
        String16 = 9,
        Blob8 = 11,
        GfxResourceId = 12,
    }

    [Flags]
    public enum MarkerFlags : ushort
    {
        Default = 0,
        Script = 1 << 1,
        ScriptInvoke = 1 << 5,
        ScriptDeepProfiler = 1 << 6,
        AvailabilityEditor = 1 << 2,
        AvailabilityNonDevelopment = 1 << 3,
        Warning = 1 << 4,
        Counter = 1 << 7,
        SampleGPU = 1 << 8,
    }
}

namespace Unity.Profiling.LowLevel.Unsafe
{
    public readonly struct ProfilerRecorderHandle
    {
        public bool Valid => false;

        /// No counters are available here; the list is left empty.
        public static void GetAvailable(List<ProfilerRecorderHandle> outRecorderHandleList)
        {
            if (outRecorderHandleList == null) throw new ArgumentNullException(nameof(outRecorderHandleList));
            outRecorderHandleList.Clear();
        }

        public static ProfilerRecorderDescription GetDescription(ProfilerRecorderHandle handle) =>
            new ProfilerRecorderDescription("", ProfilerCategory.Internal, ProfilerMarkerDataType.Int64, ProfilerMarkerDataUnit.Undefined);
    }

    public readonly struct ProfilerRecorderDescription
    {
        internal ProfilerRecorderDescription(string name, ProfilerCategory category, ProfilerMarkerDataType dataType, ProfilerMarkerDataUnit unitType)
        {
            Name = name;
            Category = category;
            DataType = dataType;
            UnitType = unitType;
            Flags = MarkerFlags.Default;
        }

        public ProfilerCategory Category { get; }
        public MarkerFlags Flags { get; }
        public ProfilerMarkerDataType DataType { get; }
        public ProfilerMarkerDataUnit UnitType { get; }
        public string Name { get; }
        public int NameUtf8Len => Encoding.UTF8.GetByteCount(Name ?? "");
    }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static bool supported => false;
        public static bool enabled { get; set; }

        // Unity takes a UnityEngine.Object; native sizes are unknown here, so 0.
        public static long GetRuntimeMemorySizeLong(object o) => 0;

        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);
        public static long GetMonoHeapSizeLong() => GC.GetGCMemoryInfo().HeapSizeBytes;
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);
        public static long GetTotalReservedMemoryLong() => GC.GetGCMemoryInfo().TotalCommittedBytes;
        public static long GetTotalUnusedReservedMemoryLong() => 0;
        public static long GetAllocatedMemoryForGraphicsDriver() => 0;

        public static void BeginSample(string name) { }
        public static void BeginSample(string name, object targetObject) { }
        public static void EndSample() { }
    }
}

// Namespaces the game imports without using any of their types.
namespace TMPro { internal static class PackagesPlaceholder { } }
namespace Unity.Mathematics { internal static class PackagesPlaceholder { } }
namespace UnityEngine.Audio { internal static class PackagesPlaceholder { } }
namespace UnityEngine.U2D { internal static class PackagesPlaceholder { } }
namespace UnityEngine.Rendering.RenderGraphModule { internal static class PackagesPlaceholder { } }
