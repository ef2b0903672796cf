/*
 * Tests for the character, checkbox and digit classifiers, each driven by a one-layer model file
 * written by ModelFiles. They check how results are ranked, that confidences add up to one, and
 * that a missing model file fails at construction.
 */
using System;
using System.IO;
using System.Linq;
using CognitiveToolkit;
using CognitiveToolkit.OpenCvSharp;
using CrossCutting.Generic;
using NistUtilities.OpenCvSharp;
using OpenCvSharp;
using Xunit;

namespace Tests
{
    public class CharacterClassifierTests
    {
        [Fact]
        public void ClassifyExRanksAll29CharactersAndClassifyTakesTheTop()
        {
            // Biases rank the outputs by index; output 0 alone weighs the input.
            var weights = Enumerable.Range(0, 29).Select(k => Enumerable.Repeat(k == 0 ? 0.01f : 0f, 784).ToArray()).ToArray();
            // Output k gets bias 0.1 times k, so on a zero input index 28 ranks first and index 0
            // last; the expected string shows that index 0 is A and index 28 is Å.
            var classifier = new SingleModelCharacterClassifier(
                ModelFiles.Write(Enumerable.Range(0, 29).Select(k => k * 0.1f).ToArray(), weights));

            var ranked = classifier.ClassifyEx(new float[784]).ToArray();

            Assert.Equal("ÅØÆZYXWVUTSRQPONMLKJIHGFEDCBA", new string(ranked.Select(r => r.Character).ToArray()));
            // All 29 characters come back, and their confidences add up to one.
            Assert.Equal(1f, ranked.Sum(r => r.Confidence), 4);
            // With every input 1, output 0 scores 784 times 0.01, which is 7.84 and beats output
            // 28's bias of 2.8, so A wins.
            Assert.Equal('A', classifier.Classify(Enumerable.Repeat(1f, 784).ToArray()).Character);
        }

        [Fact]
        public void MissingModelFileThrowsFromTheConstructor()
        {
            // A new GUID name in the temp folder points to a file that does not exist.
            var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

            // Each constructor loads its model straight away, so the missing file fails there
            // rather than at the first classification.
            Assert.Throws<FileNotFoundException>(() => new SingleModelCharacterClassifier(missing));
            Assert.Throws<FileNotFoundException>(() => new CheckboxClassifier(missing));
            Assert.Throws<FileNotFoundException>(() => new NumberInterpreter(missing));
        }
    }

    /// <summary>
    /// The trait lets a test run leave out the tests that need the native OpenCV library.
    /// </summary>
    [Trait("Native", "OpenCV")]
    public class CheckboxAndDigitTests
    {
        /// <summary>
        /// A 40 by 40 white image with a 30-pixel square at 5, 5, either outlined 2 pixels thick or
        /// filled, with an optional 3-pixel cross from corner to corner.
        /// </summary>
        private static Mat Box(bool cross, bool filled)
        {
            var image = new Mat(40, 40, MatType.CV_8UC1, Scalar.White);
            Cv2.Rectangle(image, new Rect(5, 5, 30, 30), Scalar.Black, filled ? -1 : 2);
            if (cross)
            {
                Cv2.Line(image, new Point(8, 8), new Point(31, 31), Scalar.Black, 3);
                Cv2.Line(image, new Point(31, 8), new Point(8, 31), Scalar.Black, 3);
            }
            return image;
        }

        [Fact]
        public void CheckboxClassifierTellsACrossFromABlankBox()
        {
            var samples = new[] { Box(false, false), Box(true, false), Box(false, true) }
                .Select(b => new EmnistAdapter(b).To28X28Floats()).ToArray();
            // The model is built from the blank, crossed and filled samples, in that order.
            var classifier = new CheckboxClassifier(ModelFiles.NearestSample(samples));

            var crossed = classifier.Interpret(Box(true, false));
            // The blank box's first result is expected to be NotChecked, and all three states must
            // appear once.
            var all = classifier.InterpretAll(Box(false, false)).ToArray();

            Assert.Equal(CheckboxState.Checked, crossed.Result);
            Assert.True(crossed.Confidence > 0.9);
            Assert.Equal(CheckboxState.NotChecked, all[0].Result);
            Assert.Equal(new[] { CheckboxState.NotChecked, CheckboxState.Checked, CheckboxState.Filled }, all.Select(r => r.Result).OrderBy(s => s));
            Assert.Equal(1f, all.Sum(r => r.Confidence), 4);
        }

        [Fact]
        public void NumberInterpreterReadsTheDigitAndOnlyTheGivenArea()
        {
            var interpreter = new NumberInterpreter(ModelFiles.Digits());
            // The page holds a 3 on the left and an 8 to its right; only the right half is passed
            // as the area, so the 3 must not be read.
            var page = ModelFiles.Text("3   8", 140, 50, new Point(5, 40));
            var right = new Rect(70, 0, 70, 50);

            var (value, confidence) = interpreter.Interpret(ModelFiles.Text("3", 40, 50, new Point(5, 40)));
            var area = interpreter.Interpret(page, right);
            var raw = interpreter.InterpretAll(page, right).ToArray();

            Assert.Equal(3, value);
            Assert.True(confidence > 0.9);
            // Interpret with an area lists all ten digits in order, and the 8 must carry the
            // highest confidence.
            Assert.Equal(Enumerable.Range(0, 10), area.Select(a => a.Value));
            Assert.Equal(8, area.OrderByDescending(a => a.Confidence).First().Value);
            // InterpretAll gives the scores before softmax.
            var softmax = raw.Select(r => Math.Exp(r.Confidence) / raw.Sum(s => Math.Exp(s.Confidence)));
            // A tolerance of 1e-4 absorbs float rounding between the library's values and the
            // softmax computed here.
            Assert.Equal(area.Select(a => (double)a.Confidence), softmax, (a, b) => Math.Abs(a - b) < 1e-4);
        }
    }
}
