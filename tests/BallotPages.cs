using System.IO;
using BallotTemplates;
using InterpreterLibrary.Interpreters;
using InterpreterLibrary.Models;
using InterpreterLibrary.Processing;
using OpenCvSharp;
using Tesseract;
using PointF = CrossCutting.PointF;
using Rect = OpenCvSharp.Rect;

namespace Tests
{
    /// <summary>
    /// A small template (150 x 200 mm at 100 DPI) and its pages drawn as a scanner would give them:
    /// the page shifted by Offset onto a larger white sheet, each mark drawn from its mask.
    /// </summary>
    internal static class BallotPages
    {
        public const int Width = 590, Height = 787;
        public static readonly Point Offset = new Point(20, 15);

        // The type code is printed large, with 20 pixels of paper around it in its field.
        private static readonly Size CodeSize = Cv2.GetTextSize("10", HersheyFonts.HersheyTriplex, 3, 6, out _);

        public static readonly TesseractEngine Ocr =
            new TesseractEngine("/usr/share/tesseract-ocr/5/tessdata", "eng", EngineMode.Default);

        public static BallotTemplate Template(string typeId = "10")
        {
            var template = new BallotTemplate { DPI = 100, TypeId = typeId, PhysicalWidthMm = 150, PhysicalHeightMm = 200 };
            template.Inside.AdjustmentFields = Marks(AdjustmentMarkType.T, (20, 20), (540, 20), (20, 717), (540, 717));
            template.Outside.AdjustmentFields = Marks(AdjustmentMarkType.RightTack, (20, 20), (540, 20), (20, 717));
            template.Inside.TextFields.Add(Field<TextField>("TypeId", 200, 30, 240 + CodeSize.Width, 70 + CodeSize.Height));
            template.Inside.TextFields[0].IsRecognitionField = true;
            return template;
        }

        public static T Field<T>(string id, float left, float top, float right, float bottom) where T : BoundObject, new()
        {
            return new T { Id = id, TopLeft = new PointF(left, top), BottomRight = new PointF(right, bottom) };
        }

        private static AdjustmentFields Marks(AdjustmentMarkType type, params (int X, int Y)[] corners)
        {
            var fields = new AdjustmentFields { Type = type };
            foreach (var (x, y) in corners)
            {
                fields.Items.Add(Field<AdjustmentField>($"{type}{fields.Items.Count}", x, y, x + 30, y + 30));
            }
            return fields;
        }

        /// <summary>
        /// A white page the template's size with its marks drawn in, in template coordinates.
        /// </summary>
        public static Mat Canvas(AdjustmentFields marks)
        {
            var canvas = new Mat(Height, Width, MatType.CV_8UC1, Scalar.White);
            using var stream = typeof(AdjustmentMarkChecker).Assembly.GetManifestResourceStream($"InterpreterLibrary.res.{marks.Type}-mask.bmp");
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            using var mask = Mat.FromImageData(memory.ToArray(), ImreadModes.Grayscale);
            foreach (var field in marks.Items)
            {
                var rect = new Rect((int)field.TopLeft.X, (int)field.TopLeft.Y, 30, 30);
                using var mark = mask.Resize(rect.Size, 0, 0, InterpolationFlags.Nearest);
                Cv2.BitwiseNot(mark, canvas[rect]);
            }
            return canvas;
        }

        public static Mat Front(BallotTemplate template, string typeCode)
        {
            var canvas = Canvas(template.Inside.AdjustmentFields);
            Cv2.PutText(canvas, typeCode, new Point(220, 50 + CodeSize.Height), HersheyFonts.HersheyTriplex, 3, Scalar.Black, 6);
            return canvas;
        }

        public static Mat Back(BallotTemplate template) => Canvas(template.Outside.AdjustmentFields);

        /// <summary>
        /// The canvas as scanned: shifted by Offset onto a sheet 40 by 30 pixels larger.
        /// </summary>
        public static Mat Scan(Mat canvas)
        {
            var sheet = new Mat(Height + 30, Width + 40, MatType.CV_8UC1, Scalar.White);
            canvas.CopyTo(sheet[new Rect(Offset, canvas.Size())]);
            return sheet;
        }

        public static BallotPreprocessor Preprocess(Mat first, Mat second, BallotPreprocessorOptions options = null, params BallotTemplate[] templates)
        {
            return new BallotPreprocessor(first.ToBytes(".png"), second.ToBytes(".png"), Ocr,
                options ?? new BallotPreprocessorOptions(), templates);
        }
    }
}
