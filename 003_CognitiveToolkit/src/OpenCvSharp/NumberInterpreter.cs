using System;
using System.Collections.Generic;
using System.Linq;
using CNTK;
using CrossCutting.Generic;
using NistUtilities.OpenCvSharp;
using OpenCvSharp;

namespace CognitiveToolkit.OpenCvSharp
{
    public class NumberInterpreter : INumberInterpreter<Mat, Rect>
    {
        private readonly DeviceDescriptor _device;
        private readonly Function _model;

        public NumberInterpreter(string modelFilename)
        {
            //Setup the CNTK device descriptor and load the model
            _device = DeviceDescriptor.CPUDevice;
            // Loaded on the CPU; the output is read from _model.Output, which assumes the model
            // has a single output.
            _model = Function.Load(modelFilename, _device);
        }


        /// <summary>
        /// Returns the index of the highest softmax score as the digit together with that score;
        /// (-1, 0) means there was no result.
        /// </summary>
        public (int Value, float Confidence) Interpret(Mat image)
        {
            //Convert from OpenCvSharp to floats[]
            var adapter = new MnistAdapter(image);
            // The MNIST adapter feeds the whole image, with no cropping.
            var data = adapter.To28X28Floats();

            //Create input data pointing to image
            var inputDataMap = CreateInput(data);

            //Create output data map. Using null as Value to indicate using system allocated memory.
            //Alternatively, create a Value and allocate memory yourself.
            var outputDataMap = new Dictionary<Variable, Value>() { { _model.Output, null } };

            //Start evaluation on the device
            _model.Evaluate(inputDataMap, outputDataMap, _device);

            //Get evaluate result as dense output
            var oneResult = outputDataMap.FirstOrDefault().Value.GetDenseData<float>(_model.Output).First();

            //Check result
            if (oneResult == null)
            {
                // Sentinel for an empty result: -1 is never a valid index.
                return (-1, 0);
            }

            var interpreted = HelperFunctions.SoftMax(oneResult.ToArray());

            // IndexOf returns the first maximum, so on a tie the lower index wins.
            return (Array.IndexOf(interpreted, interpreted.Max()), interpreted.Max());
        }

        /// <summary>
        /// Returns softmax confidences for every output index in index order, unsorted; the index
        /// serves as the value.
        /// </summary>
        public (int Value, float Confidence)[] Interpret(Mat image, Rect area)
        {
            //Convert from OpenCvSharp to floats[]
            using var region = image.SubMat(area.Top, area.Bottom, area.Left, area.Right);
            var adapter = new MnistAdapter(region);
            // SubMat takes row range Top..Bottom and column range Left..Right, so the area must
            // lie inside the image.
            var data = adapter.To28X28Floats();

            //Create input data pointing to image
            var inputDataMap = CreateInput2(data);

            //Create output data map. Using null as Value to indicate using system allocated memory.
            //Alternatively, create a Value and allocate memory yourself.
            var outputDataMap = new Dictionary<Variable, Value>() { { _model.Output, null } };

            //Start evaluation on the device
            _model.Evaluate(inputDataMap, outputDataMap, _device);

            //Get evaluate result as dense output
            var result = outputDataMap.FirstOrDefault().Value.GetDenseData<float>(_model.Output).FirstOrDefault();

            //Check result
            if (result == null)
            {
                // An empty array rather than null signals no result to the caller.
                return new (int, float)[0];
            }

            return HelperFunctions.SoftMax(result.ToArray()).Select((confidence, index)=>(index, confidence)).ToArray();
        }

        /// <summary>
        /// Unlike the array overload, this returns raw model scores with no softmax applied, in
        /// index order and unsorted, and returns null when there is no result.
        /// </summary>
        public IEnumerable<(int Value, float Confidence)> InterpretAll(Mat image, Rect area)
        {
            //Convert from OpenCvSharp to floats[]
            using var region = image.SubMat(area.Top, area.Bottom, area.Left, area.Right);
            var adapter = new MnistAdapter(region);
            // The crop uses the same SubMat rows and columns as the array overload.
            var data = adapter.To28X28Floats();

            //Create input data pointing to image
            var inputDataMap = CreateInput2(data);

            //Create output data map. Using null as Value to indicate using system allocated memory.
            //Alternatively, create a Value and allocate memory yourself.
            var outputDataMap = new Dictionary<Variable, Value>() { { _model.Output, null } };

            //Start evaluation on the device
            _model.Evaluate(inputDataMap, outputDataMap, _device);

            //Get evaluate result as dense output
            var result = outputDataMap.FirstOrDefault().Value.GetDenseData<float>(_model.Output).First();

            //Check result
            if (result == null)
            {
                return null;
            }

            return result.Select((confidence, index)=>(index, confidence)).ToArray();
        }
        /// <summary>
        /// The first argument flagged as input is looked up on every call instead of being cached
        /// like in the other classifiers.
        /// </summary>
        IDictionary<Variable, Value> CreateInput2(IEnumerable<float> data /* 28x28 floats between 0 and 1 */)
        {
            //Map that contains our data
            var inputDataMap = new Dictionary<Variable, Value>();

            //Get first (and only) input variable from model
            var modelInput = _model.Inputs.First(i => i.IsInput);

            //Create a value from the data array
            var inputValue = Value.CreateBatch(modelInput.Shape, data, _device, true);

            //Add it to the input data map.
            inputDataMap[modelInput] = inputValue;

            //Pass back the input data map.
            return inputDataMap;
        }

        IDictionary<Variable, Value> CreateInput(IEnumerable<float> data /* 28x28 floats between 0 and 1 */)
        {
            //Map that contains our data
            var inputDataMap = new Dictionary<Variable, Value>();

            //Get first (and only) input variable from model
            var modelInput = _model.Inputs.First(i => i.IsInput);

            //Create a value from the data array
            var inputValue = Value.CreateBatch(modelInput.Shape, data, _device, true);

            //Add it to the input data map.
            inputDataMap[modelInput] = inputValue;

            //Pass back the input data map.
            return inputDataMap;
        }

    }
}
