using System;
using System.Collections.Generic;
using System.Linq;
using CNTK;
using CrossCutting;

namespace CognitiveToolkit
{
    /// <summary>
    /// Class implement the ICharacterClassifier
    /// </summary>
    public class SingleModelCharacterClassifier: ICharacterClassifier
    {
        #region Setup

        private readonly DeviceDescriptor _device;
        private readonly Function _model;
        private readonly Variable _inputVariable;

        public SingleModelCharacterClassifier(string modelFilename)
        {
            //Setup the CNTK device descriptor and load the model
            _device = DeviceDescriptor.CPUDevice;
            // Loads the model on the CPU; later Evaluate calls must use this same device.
            _model = Function.Load(modelFilename, _device);

            //Setup the input variable to be used when classifying
            _inputVariable = _model.Inputs.First(i=>i.IsInput);
        }

        #endregion

        #region CNTK evaluation functions

        public CharacterClassificationResult Classify(float[] graytone28X28Data)
        {
            // Top-ranked character; First never throws here because the model output always has 29
            // entries.
            return ClassifyEx(graytone28X28Data).First();
        }

        /// <summary>
        /// Picks the output whose total size is 29, one entry per character class, then ranks the
        /// softmax confidences in descending order.
        /// </summary>
        public IEnumerable<CharacterClassificationResult> ClassifyEx(float[] graytone28X28Data)
        {
            //Make sure we're all set
            var inputDataMap = CreateInput(graytone28X28Data);

            //Get the output variable of the model
            var outputVariable = _model.Outputs.First(op => op.Shape.TotalSize == 29);

            //Create the output map
            var outputDataMap = new Dictionary<Variable, Value>() { { outputVariable, null } };

            //Create forward pass of the data through the model
            _model.Evaluate(inputDataMap, outputDataMap, _device);

            //Retrieve the the result from the model
            return HelperFunctions.SoftMax(outputDataMap.FirstOrDefault().Value.GetDenseData<float>(outputVariable).First()
                .ToArray())
                .Select((f, i) => new CharacterClassificationResult
                {
                    Character = IntOutputToChar(i+1),
                    Confidence = f
                })
                .OrderByDescending(entry=>entry.Confidence);
        }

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
        /// Index 0 maps to '?', 1 to 26 map to 'A' to 'Z' (1 + 64 = 'A'), 27 to 'Æ', 28 to 'Ø', and
        /// anything larger to 'Å'.
        /// </summary>
        private static char IntOutputToChar(int value)
        {
            if (value == 0)
                return '?';
            // Reached only for values 1 to 26 when called with i+1, so 26 + 64 gives 'Z'.
            if (value < 27)
                return (char)(value+64);
            if (value == 27)
                return (char)0xc6;
            if (value == 28)
                return (char)0xd8;

            return (char)0xc5;
        }
    }
}
