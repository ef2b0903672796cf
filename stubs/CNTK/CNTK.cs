// A plain stand-in for the CNTK machine-learning engine, which no package registry serves. It holds
// only the members the classifiers call, and evaluates one dense layer read from a plain-text model
// file:
//   first line:          <inputs> <outputs>
//   then, per output k:  <bias k> <weight k,1> ... <weight k,inputs>
// For each sample, output k = bias k + the sum over i of weight k,i times input i.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace CNTK
{
    public class DeviceDescriptor
    {
        public static DeviceDescriptor CPUDevice { get; } = new DeviceDescriptor();
    }

    public class NDShape
    {
        internal NDShape(int totalSize)
        {
            TotalSize = totalSize;
        }

        public int TotalSize { get; }
    }

    public class Variable
    {
        internal Variable(int size, bool isInput)
        {
            Shape = new NDShape(size);
            IsInput = isInput;
        }

        public NDShape Shape { get; }

        public bool IsInput { get; }
    }

    public class Value
    {
        private readonly float[] _data;

        internal Value(float[] data)
        {
            _data = data;
        }

        /// <summary>
        /// The batch holds as many samples as the data has whole shapes.
        /// </summary>
        public static Value CreateBatch<T>(NDShape sampleShape, IEnumerable<T> batch, DeviceDescriptor device, bool readOnly)
        {
            var data = batch.Select(v => Convert.ToSingle(v, CultureInfo.InvariantCulture)).ToArray();
            if (data.Length == 0 || data.Length % sampleShape.TotalSize != 0)
            {
                throw new ArgumentException($"The batch of {data.Length} values does not fill samples of {sampleShape.TotalSize}.");
            }
            return new Value(data);
        }

        internal int SampleCount(int sampleSize) => _data.Length / sampleSize;

        internal float this[int index] => _data[index];

        /// <summary>
        /// One list of values per sample.
        /// </summary>
        public IList<IList<T>> GetDenseData<T>(Variable outputVariable)
        {
            var size = outputVariable.Shape.TotalSize;
            return Enumerable.Range(0, _data.Length / size)
                .Select(sample => (IList<T>)_data.Skip(sample * size).Take(size)
                    .Select(v => (T)Convert.ChangeType(v, typeof(T), CultureInfo.InvariantCulture)).ToList())
                .ToList();
        }
    }

    public class Function
    {
        private readonly float[][] _weights;
        private readonly float[] _biases;

        private Function(float[] biases, float[][] weights)
        {
            _biases = biases;
            _weights = weights;
            Inputs = new[] { new Variable(weights[0].Length, true) };
            Outputs = new[] { new Variable(biases.Length, false) };
        }

        public IList<Variable> Inputs { get; }

        public IList<Variable> Outputs { get; }

        public Variable Output => Outputs[0];

        /// <summary>
        /// Throws FileNotFoundException for a missing file and FormatException for a malformed one.
        /// </summary>
        public static Function Load(string modelFile, DeviceDescriptor computeDevice)
        {
            var lines = File.ReadAllLines(modelFile).Where(l => l.Trim().Length > 0).Select(ParseLine).ToArray();
            if (lines.Length == 0 || lines[0].Length != 2)
            {
                throw new FormatException($"{modelFile} does not start with '<inputs> <outputs>'.");
            }
            var (inputs, outputs) = ((int)lines[0][0], (int)lines[0][1]);
            if (inputs < 1 || outputs < 1 || lines.Length != outputs + 1 || lines.Skip(1).Any(l => l.Length != inputs + 1))
            {
                throw new FormatException($"{modelFile} must hold {outputs} lines of a bias and {inputs} weights.");
            }
            return new Function(lines.Skip(1).Select(l => l[0]).ToArray(), lines.Skip(1).Select(l => l.Skip(1).ToArray()).ToArray());
        }

        private static float[] ParseLine(string line)
        {
            return line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(part => float.Parse(part, CultureInfo.InvariantCulture)).ToArray();
        }

        /// <summary>
        /// Reads the input variable's value and fills every output key with the layer's result.
        /// </summary>
        public void Evaluate(IDictionary<Variable, Value> inputs, IDictionary<Variable, Value> outputs, DeviceDescriptor computeDevice)
        {
            var input = inputs[Inputs[0]];
            var size = Inputs[0].Shape.TotalSize;
            var samples = input.SampleCount(size);
            var result = new float[samples * _biases.Length];
            for (var sample = 0; sample < samples; sample++)
            {
                for (var k = 0; k < _biases.Length; k++)
                {
                    var sum = _biases[k];
                    for (var i = 0; i < size; i++)
                    {
                        sum += _weights[k][i] * input[sample * size + i];
                    }
                    result[sample * _biases.Length + k] = sum;
                }
            }
            foreach (var output in outputs.Keys.ToList())
            {
                outputs[output] = new Value(result);
            }
        }
    }
}
