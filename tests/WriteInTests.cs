/*
 * Runs WriteInInterpreter end to end on text images drawn with OpenCV, each time with a
 * single-model letter classifier, and checks the recognised raw text and the rectangles found.
 */
using System.Linq;
using CognitiveToolkit;
using InterpreterLibrary.Interpreters;
using OpenCvSharp;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Tagged so test runs can filter out tests that need the native OpenCV library.
    /// </summary>
    [Trait("Native", "OpenCV")]
    public class WriteInTests
    {
        [Fact]
        public void InterpretFullReadsEachLetterAndTheSpaceBetweenWords()
        {
            var interpreter = new WriteInInterpreter(new SingleModelCharacterClassifier(ModelFiles.Letters()));

            var result = interpreter.InterpretFull(ModelFiles.Text("HI    TO", 260, 60, new Point(10, 45)), 100);

            Assert.Equal("HI TO", result.RawText);
            // Four letter rectangles against five interpretations: the gap between words adds a
            // space entry with no rectangle, and the four drawn spaces come out as one.
            Assert.Equal(4, result.FoundRectangles.Count());
            Assert.Equal(5, result.Interpretations.Count());
        }

        [Fact]
        public void TouchingLettersAtTheEndAreSplitAndBothRead()
        {
            var interpreter = new WriteInInterpreter(new SingleModelCharacterClassifier(ModelFiles.Letters()));
            // The O is drawn 10 pixels into the T, so the two make one wide blob at the end.
            var image = ModelFiles.Text("HENNE", 420, 60, new Point(10, 45));
            // Drawn after ModelFiles.Text on the same baseline, so T and O follow the rendered
            // HENNE.
            Cv2.PutText(image, "T", new Point(179, 45), HersheyFonts.HersheySimplex, 1.5, Scalar.Black, 3);
            Cv2.PutText(image, "O", new Point(196, 45), HersheyFonts.HersheySimplex, 1.5, Scalar.Black, 3);

            Assert.Equal("HENNETO", interpreter.InterpretFull(image, 100).RawText);
        }

        [Fact]
        public void BlankImageGivesNoText()
        {
            // A white single-channel image has no ink, so nothing is found.
            var result = new WriteInInterpreter(new SingleModelCharacterClassifier(ModelFiles.Letters())).InterpretFull(new Mat(60, 200, MatType.CV_8UC1, Scalar.White), 100);

            Assert.Equal("", result.RawText);
            Assert.Empty(result.FoundRectangles);
        }
    }
}
