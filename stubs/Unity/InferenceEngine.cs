// Stand-in for Unity's Inference Engine package (Unity.InferenceEngine, formerly Sentis), written from the game's
// calls (LearnedOpponent): ModelAsset, ModelLoader, Model, Worker, Tensor/Tensor<T>, TensorShape, BackendType.
// A small real CPU runtime for a JSON model format of our own (Unity's .sentis/.onnx files are not read):
// dense layers (matrix multiply + bias + activation) and a masked per-branch argmax for discrete actions.
// The ModelAsset is a ScriptableObject loaded by Resources.Load<ModelAsset>(path) from <path>.json; its fields:
//   {
//     "format": "torrinex-dense/1",
//     "inputs":  [ { "name": "obs_0", "shape": [1, 193], "dataType": "float" }, ... ],
//     "outputs": [ { "name": "continuous_actions", "layer": "mu" }, ... ],
//     "layers":  [ { "name": "h1", "type": "Dense", "inputs": ["obs_0"], "units": 64, "activation": "relu",
//                    "weights": [...in*units, row-major: weights[i*units + j] joins input i to unit j...],
//                    "bias": [...units] },
//                  { "name": "buttons", "type": "MaskedArgMax", "inputs": ["logits", "action_masks"], "branches": [2, 2, 2] } ]
//   }
// Dense takes one or more inputs (concatenated along the feature axis); activations: linear, relu, tanh,
// sigmoid, hardtanh (clamp to [-1, 1]), swish, softmax. MaskedArgMax picks, per branch of the logits, the index
// of the largest logit whose mask (optional second input) is > 0.5, giving an int tensor (batch, branches).
// Layers run in file order and may use the model inputs and earlier layers. Input shapes are
// (batch, features...) with -1 for a free dimension; every computed tensor is (batch, width).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Unity.InferenceEngine
{
    public enum BackendType { GPUCompute = 0, GPUPixel = 1, CPU = 2 }
    public enum DataType { Float = 0, Int = 1 }

    // ------------------------------------------------------------------ shapes

    public readonly partial struct TensorShape : IEquatable<TensorShape>
    {
        readonly int[] dims;
        public TensorShape(params int[] shape)
        {
            if (shape == null) throw new ArgumentNullException(nameof(shape));
            foreach (var d in shape) if (d < 0) throw new ArgumentException("TensorShape dimensions cannot be negative: " + Describe(shape));
            dims = (int[])shape.Clone();
        }
        public int rank => dims?.Length ?? 0;
        /// <summary>Number of elements (1 for a scalar).</summary>
        public int length { get { int n = 1; if (dims != null) foreach (var d in dims) n *= d; return n; } }
        /// <summary>Size of an axis; negative axes count from the end.</summary>
        public int this[int axis]
        {
            get
            {
                int r = rank;
                int a = axis < 0 ? axis + r : axis;
                if (a < 0 || a >= r) throw new IndexOutOfRangeException("axis " + axis + " is out of range for a rank-" + r + " shape");
                return dims[a];
            }
        }
        public int[] ToArray() => dims == null ? Array.Empty<int>() : (int[])dims.Clone();
        public int Length(int start) { int n = 1; for (int i = start < 0 ? start + rank : start; i < rank; i++) n *= dims[i]; return n; }
        public bool Equals(TensorShape other)
        {
            if (rank != other.rank) return false;
            for (int i = 0; i < rank; i++) if (dims[i] != other.dims[i]) return false;
            return true;
        }
        public override bool Equals(object obj) => obj is TensorShape s && Equals(s);
        public override int GetHashCode() { int h = rank; for (int i = 0; i < rank; i++) h = h * 31 + dims[i]; return h; }
        public static bool operator ==(TensorShape a, TensorShape b) => a.Equals(b);
        public static bool operator !=(TensorShape a, TensorShape b) => !a.Equals(b);
        public override string ToString() => Describe(dims);
        internal static string Describe(int[] d) => "(" + string.Join(", ", d ?? Array.Empty<int>()) + ")";
    }

    /// <summary>A model input's declared shape: -1 marks a dimension that is free (such as the batch).</summary>
    public readonly partial struct DynamicTensorShape
    {
        readonly int[] dims;
        public DynamicTensorShape(params int[] shape) { dims = (int[])(shape ?? Array.Empty<int>()).Clone(); }
        public DynamicTensorShape(TensorShape shape) { dims = shape.ToArray(); }
        public int rank => dims?.Length ?? 0;
        public int this[int axis] => dims[axis < 0 ? axis + rank : axis];
        public bool IsStatic() { if (dims != null) foreach (var d in dims) if (d < 0) return false; return true; }
        public TensorShape ToTensorShape()
        {
            if (!IsStatic()) throw new InvalidOperationException("Cannot convert the dynamic shape " + this + " to a TensorShape");
            return new TensorShape(dims ?? Array.Empty<int>());
        }
        public int[] ToArray() => dims == null ? Array.Empty<int>() : (int[])dims.Clone();
        public override string ToString() => "(" + string.Join(", ", (dims ?? Array.Empty<int>()).Select(d => d < 0 ? "?" : d.ToString())) + ")";
    }

    // ------------------------------------------------------------------ tensors

    public abstract partial class Tensor : IDisposable
    {
        protected bool disposed;
        public TensorShape shape { get; protected set; }
        public abstract DataType dataType { get; }
        public int count => shape.length;
        /// <summary>The CPU runtime finishes work inside Schedule, so there is never anything pending.</summary>
        public void CompleteAllPendingOperations() { CheckAlive(); }
        public bool IsReadbackRequestDone() => true;
        public void ReadbackRequest() { }
        public virtual void Dispose() { disposed = true; }
        internal void CheckAlive() { if (disposed) throw new ObjectDisposedException(GetType().Name, "The tensor has been disposed"); }
        internal abstract float[] ReadAsFloats();
    }

    public partial class Tensor<T> : Tensor where T : unmanaged
    {
        internal T[] buffer;

        public Tensor(TensorShape shape, bool clearOnInit = true)
        {
            this.shape = shape;
            buffer = new T[shape.length];
        }
        public Tensor(TensorShape shape, T[] srcData, int dataStartIndex = 0) : this(shape)
        {
            if (srcData == null) throw new ArgumentNullException(nameof(srcData));
            if (dataStartIndex < 0 || srcData.Length - dataStartIndex < buffer.Length)
                throw new ArgumentException("The source data (" + srcData.Length + " values from index " + dataStartIndex + ") is too short for shape " + shape);
            Array.Copy(srcData, dataStartIndex, buffer, 0, buffer.Length);
        }
        public Tensor(TensorShape shape, Unity.Collections.NativeArray<T> srcData, int dataStartIndex = 0) : this(shape, srcData.ToArray(), dataStartIndex) { }

        public override DataType dataType => typeof(T) == typeof(int) ? DataType.Int : DataType.Float;

        /// <summary>Element at a flat (row-major) index.</summary>
        public T this[int d0] { get { CheckAlive(); return buffer[d0]; } set { CheckAlive(); buffer[d0] = value; } }
        public T this[int d1, int d0] { get { CheckAlive(); return buffer[Index(d1, d0)]; } set { CheckAlive(); buffer[Index(d1, d0)] = value; } }
        public T this[int d2, int d1, int d0] { get { CheckAlive(); return buffer[Index(d2, d1, d0)]; } set { CheckAlive(); buffer[Index(d2, d1, d0)] = value; } }
        public T this[int d3, int d2, int d1, int d0] { get { CheckAlive(); return buffer[Index(d3, d2, d1, d0)]; } set { CheckAlive(); buffer[Index(d3, d2, d1, d0)] = value; } }

        int Index(params int[] index)
        {
            if (index.Length != shape.rank) throw new ArgumentException("Indexing a rank-" + shape.rank + " tensor " + shape + " with " + index.Length + " indices");
            int flat = 0;
            for (int a = 0; a < index.Length; a++)
            {
                int size = shape[a];
                if ((uint)index[a] >= (uint)size) throw new IndexOutOfRangeException("Index " + index[a] + " is out of range for axis " + a + " of " + shape);
                flat = flat * size + index[a];
            }
            return flat;
        }

        /// <summary>Copies data into the tensor from its start (at most count values).</summary>
        public void Upload(T[] srcData) => Upload(new ReadOnlySpan<T>(srcData ?? throw new ArgumentNullException(nameof(srcData))));
        public void Upload(ReadOnlySpan<T> srcData)
        {
            CheckAlive();
            if (srcData.Length > buffer.Length) throw new ArgumentException("Uploading " + srcData.Length + " values into a tensor of shape " + shape);
            srcData.CopyTo(buffer);
        }
        public T[] DownloadToArray() { CheckAlive(); return (T[])buffer.Clone(); }
        public ReadOnlySpan<T> AsReadOnlySpan() { CheckAlive(); return buffer; }
        public Tensor<T> ReadbackAndClone() { CheckAlive(); return new Tensor<T>(shape, buffer); }
        /// <summary>Changes the shape keeping the data (the element count must not grow).</summary>
        public void Reshape(TensorShape newShape)
        {
            CheckAlive();
            if (newShape.length > buffer.Length) throw new ArgumentException("Cannot reshape " + shape + " to the larger " + newShape);
            shape = newShape;
        }
        public override void Dispose() { base.Dispose(); buffer = Array.Empty<T>(); }
        public override string ToString() => "Tensor<" + typeof(T).Name + ">" + shape;

        internal override float[] ReadAsFloats()
        {
            CheckAlive();
            if (buffer is float[] f) return f;
            if (buffer is int[] n) return Array.ConvertAll(n, x => (float)x);
            throw new NotSupportedException("Tensors of " + typeof(T).Name + " cannot feed a model");
        }
    }

    // ------------------------------------------------------------------ the serialised model

    /// <summary>The model file (see the layout at the top of this file).</summary>
    public partial class ModelAsset : ScriptableObject
    {
        public string format = "torrinex-dense/1";
        public List<ModelAssetInput> inputs = new List<ModelAssetInput>();
        public List<ModelAssetOutput> outputs = new List<ModelAssetOutput>();
        public List<ModelAssetLayer> layers = new List<ModelAssetLayer>();
    }
    [Serializable] public class ModelAssetInput { public string name; public int[] shape; public string dataType = "float"; }
    [Serializable] public class ModelAssetOutput { public string name; public string layer; }
    [Serializable]
    public class ModelAssetLayer
    {
        public string name;
        public string type = "Dense";
        public string[] inputs;
        public int units;
        public string activation = "linear";
        public float[] weights;
        public float[] bias;
        public int[] branches;
    }

    // ------------------------------------------------------------------ the loaded model

    public partial class Model
    {
        public struct Input { public string name; public int index; public DataType dataType; public DynamicTensorShape shape; }
        public struct Output { public string name; public int index; }
        public List<Input> inputs = new List<Input>();
        public List<Output> outputs = new List<Output>();

        internal enum Op { Dense, MaskedArgMax }
        internal enum Act { Linear, Relu, Tanh, Sigmoid, HardTanh, Swish, Softmax }
        internal sealed class Layer
        {
            public string name;
            public Op op;
            public int[] sources;     // value slots: model inputs first, then layers in order
            public int width, inWidth;
            public Act act;
            public float[] weights, bias;
            public int[] branches;
        }
        internal readonly List<Layer> layers = new List<Layer>();
        internal int[] inputWidths;   // features per batch row of each input (-1 when not declared)
        internal int[] outputSlots;
    }

    public static partial class ModelLoader
    {
        public static Model Load(ModelAsset modelAsset)
        {
            if (modelAsset == null) throw new ArgumentNullException(nameof(modelAsset));
            string Where(string what) => "model " + (string.IsNullOrEmpty(modelAsset.name) ? "" : "'" + modelAsset.name + "' ") + what;
            if (!string.IsNullOrEmpty(modelAsset.format) && modelAsset.format != "torrinex-dense/1")
                throw new InvalidOperationException(Where("has the unsupported format '" + modelAsset.format + "'"));
            var model = new Model();
            var slots = new Dictionary<string, int>(StringComparer.Ordinal);
            var widths = new List<int>();
            var isInt = new List<bool>();
            foreach (var i in modelAsset.inputs ?? new List<ModelAssetInput>())
            {
                if (string.IsNullOrEmpty(i.name) || slots.ContainsKey(i.name)) throw new InvalidOperationException(Where("has an unnamed or repeated input '" + i.name + "'"));
                var dims = i.shape ?? Array.Empty<int>();
                int width = 1;
                for (int a = 1; a < dims.Length; a++) width = dims[a] < 0 || width < 0 ? -1 : width * dims[a];
                DataType type = string.Equals(i.dataType, "int", StringComparison.OrdinalIgnoreCase) ? DataType.Int : DataType.Float;
                model.inputs.Add(new Model.Input { name = i.name, index = model.inputs.Count, dataType = type, shape = new DynamicTensorShape(dims) });
                slots[i.name] = widths.Count;
                widths.Add(width);
                isInt.Add(false);   // inputs are read as floats
            }
            model.inputWidths = widths.ToArray();
            foreach (var l in modelAsset.layers ?? new List<ModelAssetLayer>())
            {
                if (string.IsNullOrEmpty(l.name) || slots.ContainsKey(l.name)) throw new InvalidOperationException(Where("has an unnamed or repeated layer '" + l.name + "'"));
                if (l.inputs == null || l.inputs.Length == 0) throw new InvalidOperationException(Where("layer '" + l.name + "' has no inputs"));
                var sources = new int[l.inputs.Length];
                for (int k = 0; k < sources.Length; k++)
                {
                    if (!slots.TryGetValue(l.inputs[k] ?? "", out sources[k]))
                        throw new InvalidOperationException(Where("layer '" + l.name + "' reads '" + l.inputs[k] + "', which is neither an input nor an earlier layer"));
                    if (isInt[sources[k]]) throw new InvalidOperationException(Where("layer '" + l.name + "' reads the integer layer '" + l.inputs[k] + "'"));
                }
                var layer = new Model.Layer { name = l.name, sources = sources };
                switch ((l.type ?? "Dense").ToLowerInvariant())
                {
                    case "dense":
                    case "gemm":
                    case "linear":
                    {
                        layer.op = Model.Op.Dense;
                        if (l.units <= 0) throw new InvalidOperationException(Where("dense layer '" + l.name + "' needs units > 0"));
                        if (l.weights == null || l.weights.Length == 0 || l.weights.Length % l.units != 0)
                            throw new InvalidOperationException(Where("dense layer '" + l.name + "' needs in*units weights (has " + (l.weights?.Length ?? 0) + " for " + l.units + " units)"));
                        layer.width = l.units;
                        layer.inWidth = l.weights.Length / l.units;
                        int fed = 0;
                        foreach (var s in sources) fed = fed < 0 || widths[s] < 0 ? -1 : fed + widths[s];
                        if (fed >= 0 && fed != layer.inWidth)
                            throw new InvalidOperationException(Where("dense layer '" + l.name + "' has weights for " + layer.inWidth + " inputs but is fed " + fed));
                        if (l.bias != null && l.bias.Length != 0 && l.bias.Length != l.units)
                            throw new InvalidOperationException(Where("dense layer '" + l.name + "' has " + l.bias.Length + " biases for " + l.units + " units"));
                        layer.weights = l.weights;
                        layer.bias = l.bias != null && l.bias.Length == l.units ? l.bias : new float[l.units];
                        layer.act = ParseActivation(l.activation, () => Where("dense layer '" + l.name + "'"));
                        isInt.Add(false);
                        break;
                    }
                    case "maskedargmax":
                    case "argmax":
                    {
                        layer.op = Model.Op.MaskedArgMax;
                        if (sources.Length > 2) throw new InvalidOperationException(Where("argmax layer '" + l.name + "' takes logits and an optional mask"));
                        int logits = widths[sources[0]];
                        layer.branches = l.branches != null && l.branches.Length > 0 ? l.branches : new[] { logits };
                        if (layer.branches.Any(b => b <= 0)) throw new InvalidOperationException(Where("argmax layer '" + l.name + "' has an empty branch"));
                        int sum = layer.branches.Sum();
                        if (logits >= 0 && logits != sum) throw new InvalidOperationException(Where("argmax layer '" + l.name + "' has branches over " + sum + " logits but is fed " + logits));
                        if (sources.Length == 2 && widths[sources[1]] >= 0 && widths[sources[1]] != sum)
                            throw new InvalidOperationException(Where("argmax layer '" + l.name + "' has a mask of " + widths[sources[1]] + " for " + sum + " logits"));
                        layer.width = layer.branches.Length;
                        layer.inWidth = sum;
                        isInt.Add(true);
                        break;
                    }
                    default:
                        throw new InvalidOperationException(Where("layer '" + l.name + "' has the unsupported type '" + l.type + "'"));
                }
                slots[l.name] = widths.Count;
                widths.Add(layer.width);
                model.layers.Add(layer);
            }
            var outs = new List<int>();
            foreach (var o in modelAsset.outputs ?? new List<ModelAssetOutput>())
            {
                string source = string.IsNullOrEmpty(o.layer) ? o.name : o.layer;
                if (string.IsNullOrEmpty(o.name) || !slots.TryGetValue(source ?? "", out int slot) || slot < model.inputs.Count)
                    throw new InvalidOperationException(Where("output '" + o.name + "' names no layer ('" + source + "')"));
                model.outputs.Add(new Model.Output { name = o.name, index = model.outputs.Count });
                outs.Add(slot);
            }
            if (outs.Count == 0) throw new InvalidOperationException(Where("declares no outputs"));
            model.outputSlots = outs.ToArray();
            return model;
        }

        static Model.Act ParseActivation(string name, Func<string> where)
        {
            switch ((name ?? "").Trim().ToLowerInvariant())
            {
                case "": case "linear": case "none": case "identity": return Model.Act.Linear;
                case "relu": return Model.Act.Relu;
                case "tanh": return Model.Act.Tanh;
                case "sigmoid": case "logistic": return Model.Act.Sigmoid;
                case "hardtanh": case "htanh": case "hard_tanh": return Model.Act.HardTanh;
                case "swish": case "silu": return Model.Act.Swish;
                case "softmax": return Model.Act.Softmax;
                default: throw new InvalidOperationException(where() + " has the unsupported activation '" + name + "'");
            }
        }
    }

    // ------------------------------------------------------------------ running it

    /// <summary>Runs a model on the CPU (every backend runs here); Schedule computes the outputs at once.</summary>
    public partial class Worker : IDisposable
    {
        readonly Model model;
        readonly Tensor[] inputs;
        readonly Tensor[] outputs;
        float[][] values;     // per slot, batch * width
        bool disposed, scheduled;
        public BackendType backendType { get; }

        public Worker(Model model, BackendType backendType)
        {
            this.model = model ?? throw new ArgumentNullException(nameof(model));
            this.backendType = backendType;
            inputs = new Tensor[model.inputs.Count];
            outputs = new Tensor[model.outputs.Count];
            values = new float[model.inputs.Count + model.layers.Count][];
        }

        void CheckAlive() { if (disposed) throw new ObjectDisposedException(nameof(Worker)); }

        public void SetInput(string name, Tensor input)
        {
            CheckAlive();
            int i = model.inputs.FindIndex(x => x.name == name);
            if (i < 0) throw new ArgumentException("The model has no input named '" + name + "'");
            SetInput(i, input);
        }
        public void SetInput(int index, Tensor input)
        {
            CheckAlive();
            if (index < 0 || index >= inputs.Length) throw new ArgumentOutOfRangeException(nameof(index), "The model has " + inputs.Length + " inputs");
            inputs[index] = input ?? throw new ArgumentNullException(nameof(input));
        }

        public void Schedule(params Tensor[] inputTensors)
        {
            CheckAlive();
            if (inputTensors != null) for (int i = 0; i < inputTensors.Length; i++) SetInput(i, inputTensors[i]);
            Run();
        }
        public void Schedule() => Schedule(null);

        public Tensor PeekOutput() => PeekOutput(0);
        public Tensor PeekOutput(string name)
        {
            CheckAlive();
            int i = model.outputs.FindIndex(o => o.name == name);
            if (i < 0) throw new ArgumentException("The model has no output named '" + name + "'");
            return PeekOutput(i);
        }
        public Tensor PeekOutput(int index)
        {
            CheckAlive();
            if (index < 0 || index >= outputs.Length) throw new ArgumentOutOfRangeException(nameof(index), "The model has " + outputs.Length + " outputs");
            if (!scheduled) throw new InvalidOperationException("The worker has not been scheduled yet");
            return outputs[index];
        }

        void Run()
        {
            int batch = -1;
            int nIn = model.inputs.Count;
            for (int i = 0; i < nIn; i++)
            {
                var t = inputs[i] ?? throw new InvalidOperationException("The model input '" + model.inputs[i].name + "' has not been set");
                var data = t.ReadAsFloats();
                var s = t.shape;
                // (batch, features...); a rank-0 or rank-1 tensor is one row
                int rows = s.rank >= 2 ? s[0] : 1;
                int width = s.rank >= 2 ? s.Length(1) : s.length;
                var declared = model.inputs[i].shape;
                if (model.inputWidths[i] >= 0 && width != model.inputWidths[i])
                    throw new InvalidOperationException("The input '" + model.inputs[i].name + "' has shape " + s + "; the model expects " + declared);
                if (batch >= 0 && rows != batch)
                    throw new InvalidOperationException("The inputs disagree on the batch size (" + batch + " and " + rows + ")");
                batch = rows;
                values[i] = data.Length == rows * width ? data : data.AsSpan(0, rows * width).ToArray();
            }
            if (batch < 0) batch = 1;
            for (int k = 0; k < model.layers.Count; k++)
            {
                var layer = model.layers[k];
                var result = values[nIn + k];
                if (result == null || result.Length != batch * layer.width) result = values[nIn + k] = new float[batch * layer.width];
                if (layer.op == Model.Op.Dense) Dense(layer, batch, result);
                else ArgMax(layer, batch, result);
            }
            for (int o = 0; o < outputs.Length; o++)
            {
                int slot = model.outputSlots[o];
                var layer = model.layers[slot - nIn];
                var shape = new TensorShape(batch, layer.width);
                var src = values[slot];
                if (layer.op == Model.Op.MaskedArgMax)
                {
                    if (!(outputs[o] is Tensor<int> ti) || ti.shape != shape) { outputs[o]?.Dispose(); outputs[o] = ti = new Tensor<int>(shape); }
                    for (int j = 0; j < src.Length; j++) ti.buffer[j] = (int)src[j];
                }
                else
                {
                    if (!(outputs[o] is Tensor<float> tf) || tf.shape != shape) { outputs[o]?.Dispose(); outputs[o] = tf = new Tensor<float>(shape); }
                    Array.Copy(src, tf.buffer, src.Length);
                }
            }
            scheduled = true;
        }

        void Dense(Model.Layer layer, int batch, float[] y)
        {
            int units = layer.width, inWidth = layer.inWidth;
            var w = layer.weights;
            var row = new float[inWidth];
            for (int b = 0; b < batch; b++)
            {
                // gather this row's features from the (concatenated) sources
                int at = 0;
                foreach (var s in layer.sources)
                {
                    var src = values[s];
                    int width = src.Length / batch;
                    if (at + width > inWidth) throw new InvalidOperationException("Layer '" + layer.name + "' is fed more than its " + inWidth + " inputs");
                    Array.Copy(src, b * width, row, at, width);
                    at += width;
                }
                if (at != inWidth) throw new InvalidOperationException("Layer '" + layer.name + "' is fed " + at + " values; its weights expect " + inWidth);
                int o = b * units;
                Array.Copy(layer.bias, 0, y, o, units);
                for (int i = 0; i < inWidth; i++)
                {
                    float x = row[i];
                    if (x == 0f) continue;
                    int wi = i * units;
                    for (int j = 0; j < units; j++) y[o + j] += x * w[wi + j];
                }
                Activate(layer.act, y, o, units);
            }
        }

        static void Activate(Model.Act act, float[] y, int o, int n)
        {
            switch (act)
            {
                case Model.Act.Linear: return;
                case Model.Act.Relu: for (int j = o; j < o + n; j++) if (y[j] < 0f) y[j] = 0f; return;
                case Model.Act.Tanh: for (int j = o; j < o + n; j++) y[j] = MathF.Tanh(y[j]); return;
                case Model.Act.Sigmoid: for (int j = o; j < o + n; j++) y[j] = 1f / (1f + MathF.Exp(-y[j])); return;
                case Model.Act.HardTanh: for (int j = o; j < o + n; j++) y[j] = Math.Clamp(y[j], -1f, 1f); return;
                case Model.Act.Swish: for (int j = o; j < o + n; j++) y[j] = y[j] / (1f + MathF.Exp(-y[j])); return;
                case Model.Act.Softmax:
                {
                    float max = float.NegativeInfinity;
                    for (int j = o; j < o + n; j++) max = Math.Max(max, y[j]);
                    float sum = 0f;
                    for (int j = o; j < o + n; j++) { y[j] = MathF.Exp(y[j] - max); sum += y[j]; }
                    for (int j = o; j < o + n; j++) y[j] /= sum;
                    return;
                }
            }
        }

        void ArgMax(Model.Layer layer, int batch, float[] y)
        {
            var logits = values[layer.sources[0]];
            var mask = layer.sources.Length > 1 ? values[layer.sources[1]] : null;
            int width = layer.inWidth;
            if (logits.Length != batch * width || (mask != null && mask.Length != batch * width))
                throw new InvalidOperationException("Layer '" + layer.name + "' expects " + width + " logits (and mask values) per row");
            for (int b = 0; b < batch; b++)
            {
                int start = b * width;
                for (int br = 0; br < layer.branches.Length; br++)
                {
                    int size = layer.branches[br], best = -1;
                    float bestValue = float.NegativeInfinity;
                    for (int a = 0; a < size; a++)
                    {
                        int idx = start + a;
                        if (mask != null && !(mask[idx] > 0.5f)) continue;
                        if (best < 0 || logits[idx] > bestValue) { best = a; bestValue = logits[idx]; }
                    }
                    y[b * layer.branches.Length + br] = best < 0 ? 0 : best;   // every action masked: the first
                    start += size;
                }
            }
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            foreach (var t in outputs) t?.Dispose();
            values = null;
        }
    }
}
