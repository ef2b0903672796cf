/*
 * Checks that BallotPreprocessor finds the template for a front and back pair and straightens both
 * pages onto it. The pair is tried as scanned, swapped, turned 180°, with a wrong type code, with
 * no marks at all, and with a dirt line. The pages come from the BallotPages helpers, and each
 * test disposes its preprocessors through using.
 */
using BallotTemplates;
using InterpreterLibrary.Models;
using InterpreterLibrary.Processing;
using OpenCvSharp;
using Xunit;
using PointF = CrossCutting.PointF;
using static Tests.BallotPages;

namespace Tests
{
    [Trait("Native", "OpenCV")]
    public class PreprocessorTests
    {
        /// <summary>
        /// The T mark of the template's first field stands at its template position: its top bar
        /// and stem are ink, the paper beside the stem is white.
        /// </summary>
        private static void AssertTMarkAtTemplatePosition(Mat image)
        {
            // At<byte> takes the row first. Row 22, column 35 lies in the top bar, row 42, column
            // 35 in the stem, and row 42, column 24 on the paper beside the stem.
            Assert.Equal(0, image.At<byte>(22, 35));
            Assert.Equal(0, image.At<byte>(42, 35));
            Assert.Equal(255, image.At<byte>(42, 24));
        }

        [Fact]
        public void PairAsScannedIsStraightenedOntoTheTemplate()
        {
            var template = Template();

            using var preprocessor = Preprocess(Scan(Front(template, "10")), Scan(Back(template)), null, template);
            var output = preprocessor.Output;

            Assert.Same(template, output.Template);
            Assert.Equal(BallotType.Storting2, output.Type);
            // The type must be recognised with a confidence of at least 0.6.
            Assert.InRange(output.TypeConfidence, 0.6f, 1f);
            // Both output pages take the template's page size.
            Assert.Equal(new Size(Width, Height), output.FrontImage.Size());
            Assert.Equal(new Size(Width, Height), output.BackImage.Size());
            AssertTMarkAtTemplatePosition(output.FrontImage);
            // The back's RightTack: its left bar and middle bar are ink, above the middle bar is paper.
            Assert.Equal(0, output.BackImage.At<byte>(45, 22));
            Assert.Equal(0, output.BackImage.At<byte>(35, 45));
            Assert.Equal(255, output.BackImage.At<byte>(24, 45));
            // Both transforms leave (12, 34) where it is, which shows that an unturned generated
            // scan needs no correction.
            Assert.Equal(new PointF(12, 34), output.FrontTransform.TransformPoint(new PointF(12, 34)));
            Assert.Equal(new PointF(12, 34), output.BackTransform.TransformPoint(new PointF(12, 34)));
            Assert.False(output.IsReverseOrder);
            Assert.Equal(0, output.FrontRotationDegrees);
            Assert.Equal(0, output.BackRotationDegrees);
        }

        [Fact]
        public void PairGivenBackFirstOrTurnedIsStillFound()
        {
            // Three marks on the front: the type code is found through the affine transform, where
            // four take the perspective one.
            var template = Template();
            // The mark is removed before the pages are drawn, so the pages carry only three marks.
            template.Inside.AdjustmentFields.Items.RemoveAt(3);
            var (front, back) = (Scan(Front(template, "10")), Scan(Back(template)));
            // Both pages are turned, so the pair must be found and turned back by 180°.
            var (turnedFront, turnedBack) = (new Mat(), new Mat());
            Cv2.Rotate(front, turnedFront, RotateFlags.Rotate180);
            Cv2.Rotate(back, turnedBack, RotateFlags.Rotate180);

            // Swapping the pages must set IsReverseOrder while FrontImage still shows the front.
            using var reversed = Preprocess(back, front, null, template);
            using var turned = Preprocess(turnedFront, turnedBack, null, template);

            Assert.Same(template, reversed.Output.Template);
            Assert.True(reversed.Output.IsReverseOrder);
            AssertTMarkAtTemplatePosition(reversed.Output.FrontImage);
            Assert.Same(template, turned.Output.Template);
            Assert.False(turned.Output.IsReverseOrder);
            Assert.Equal(180, turned.Output.FrontRotationDegrees);
            Assert.Equal(180, turned.Output.BackRotationDegrees);
            AssertTMarkAtTemplatePosition(turned.Output.FrontImage);
        }

        [Fact]
        public void PairWithoutMarksKeepsTheDeskewedImages()
        {
            var blank = Scan(new Mat(Height, Width, MatType.CV_8UC1, Scalar.White));

            using var preprocessor = Preprocess(blank, blank, null, Template());

            // With nothing matched, the template is null, the type is Ukjent, and the images keep
            // their scanned size.
            Assert.Null(preprocessor.Output.Template);
            Assert.Equal(BallotType.Ukjent, preprocessor.Output.Type);
            Assert.Equal(blank.Size(), preprocessor.Output.FrontImage.Size());
            Assert.Equal(blank.Size(), preprocessor.Output.BackImage.Size());
        }

        [Fact]
        public void WrongTypeCodeIsRefusedUnlessFallingBackToTheFirstTemplate()
        {
            // The template's type code is 11, but the front is printed with code 10.
            var template = Template("11");
            var (front, back) = (Scan(Front(template, "10")), Scan(Back(template)));

            using var strict = Preprocess(front, back, null, template);
            // The fallback option accepts the first template despite the mismatch, and the type
            // follows that template's code 11.
            using var fallback = Preprocess(front, back, new BallotPreprocessorOptions { FallbackToFirstTemplateIfPossible = true }, template);

            Assert.Null(strict.Output.Template);
            Assert.Same(template, fallback.Output.Template);
            Assert.Equal(BallotType.GenStor2, fallback.Output.Type);
        }

        [Fact]
        public void DirtLinesAreALongSlantedLineInTheMiddleBand()
        {
            var template = Template();
            var clean = Scan(Front(template, "10"));
            var dirty = clean.Clone();
            // A 4-pixel line runs from (30, 120) to (600, 780), long and slanted across the page.
            Cv2.Line(dirty, new Point(30, 120), new Point(600, 780), Scalar.Black, 4);

            // The same clean page serves as the back in both runs, so only the front differs.
            using var withLine = Preprocess(dirty, clean);
            using var withoutLine = Preprocess(clean, clean);

            Assert.True(withLine.Output.HasDirtLines);
            Assert.False(withoutLine.Output.HasDirtLines);
        }
    }
}
