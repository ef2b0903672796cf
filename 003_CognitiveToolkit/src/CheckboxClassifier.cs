using System;
using System.Collections.Generic;
using System.Linq;
using CNTK;
using CrossCutting.Generic;
using NistUtilities.OpenCvSharp;
using OpenCvSharp;

namespace CognitiveToolkit
{
    /// <summary>
    /// Class implementing the "ICheckboxInterpreter" contract
    /// </summary>
    public class CheckboxClassifier : ICheckboxInterpreter<Mat>
    {
        #region Setup

        /// <summary>
        /// All evaluation runs on the CPU device; the model and the input batches are bound to this
        /// same descriptor.
        /// </summary>
        private readonly DeviceDescriptor _device;
        private readonly Function _model;
        private readonly Variable _inputVariable;

        public CheckboxClassifier(string modelFilename)
        {
            //Setup the CNTK device descriptor and load the model
            _device = DeviceDescriptor.CPUDevice;
            _model = Function.Load(modelFilename, _device);

            //Setup the input variable to be used when classifying
            _inputVariable = _model.Inputs.First(i => i.IsInput);
        }

        #endregion

        #region CNTK evaluation functions

        /// <summary>
        /// Returns all three checkbox states with softmax confidences summing to one, highest
        /// first; the input must fill the model's input shape.
        /// </summary>
        IEnumerable<ClassificationResult<CheckboxState>> ClassifyEx(float[] graytone28X28Data)
        {
            //Make sure we're all set
            var inputDataMap = CreateInput(graytone28X28Data);

            //Get the output variable of the model
            var outputVariable = _model.Outputs.First(op => op.Shape.TotalSize == 3);

            //Create the output map
            var outputDataMap = new Dictionary<Variable, Value>() {{outputVariable, null}};

            //Create forward pass of the data through the model
            _model.Evaluate(inputDataMap, outputDataMap, _device);

            //Retrieve the the result from the model
            return HelperFunctions.SoftMax(outputDataMap.FirstOrDefault().Value.GetDenseData<float>(outputVariable).First()
                .ToArray())
                .Select((f, i) => new ClassificationResult<CheckboxState>()
                {
                    Result = IntOutputToCheckboxState(i),
                    Confidence = f,
                })
                .OrderByDescending(entry=>entry.Confidence);
        }

        /// <summary>
        /// The batch is built from the model's own input shape, so the float count must match it or
        /// CreateBatch throws.
        /// </summary>
        private IDictionary<Variable, Value> CreateInput(IEnumerable<float> data)
        {
            //Map that contains our data
            var inputDataMap = new Dictionary<Variable, Value>();

            //Convert the data to a CNTK value
            var inputValue = Value.CreateBatch(_inputVariable.Shape, data, _device, true);

            //Add it to the input data map.
            inputDataMap[_inputVariable] = inputValue;

            //Pass back the input data map.
            return inputDataMap;
        }

        #endregion

        /// <summary>
        /// Maps an output index to a state: 0 is NotChecked, 1 is Checked, and every other index,
        /// including out-of-range ones, becomes Filled.
        /// </summary>
        private static CheckboxState IntOutputToCheckboxState(int value)
        {
            switch (value)
            {
                case 0:
                    return CheckboxState.NotChecked;

                case 1:
                    return CheckboxState.Checked;

                default:
                    return CheckboxState.Filled;
            }
        }


        #region ICheckboxInterpreter interface

        public ClassificationResult<CheckboxState> Interpret(Mat image)
        {
            // Returns the top-ranked result, since InterpretAll already sorts by descending
            // confidence.
            return InterpretAll(image).FirstOrDefault();
        }

        public IEnumerable<ClassificationResult<CheckboxState>> InterpretAll(Mat image)
        {
            // The adapter turns the image into the 28x28 float layout the model was given at load
            // time.
            var adapter = new EmnistAdapter(image);
            var results = ClassifyEx(adapter.To28X28Floats());
            return results;
        }
        #endregion
    }
}
