using System.Linq;
using CognitiveToolkit;
using InterpreterLibrary.Interpreters;
using NistUtilities.OpenCvSharp;
using OpenCvSharp;
using Xunit;

namespace Tests
{
    [Trait("Native", "OpenCV")]
    public class WriteInTests
    {
        /// <summary>
        /// A character model whose weights for A to Z are those letters' own samples, drawn as the
        /// test draws its words; Æ, Ø and Å get empty samples.
        /// </summary>
        internal static SingleModelCharacterClassifier LetterClassifier()
        {
            var samples = Enumerable.Range(0, 29)
                .Select(k => k < 26
                    ? new EmnistAdapter(ModelFiles.Text(((char)('A' + k)).ToString(), 60, 60, new Point(10, 45))).To28X28Floats()
                    : new float[784])
                .ToArray();
            return new SingleModelCharacterClassifier(ModelFiles.NearestSample(samples));
        }

        [Fact]
        public void InterpretFullReadsEachLetterAndTheSpaceBetweenWords()
        {
            var interpreter = new WriteInInterpreter(LetterClassifier());

            var result = interpreter.InterpretFull(ModelFiles.Text("HI    TO", 260, 60, new Point(10, 45)), 100);

            Assert.Equal("HI TO", result.RawText);
            Assert.Equal(4, result.FoundRectangles.Count());
            Assert.Equal(5, result.Interpretations.Count());
        }

        [Fact]
        public void BlankImageGivesNoText()
        {
            var result = new WriteInInterpreter(LetterClassifier()).InterpretFull(new Mat(60, 200, MatType.CV_8UC1, Scalar.White), 100);

            Assert.Equal("", result.RawText);
            Assert.Empty(result.FoundRectangles);
        }
    }
}
