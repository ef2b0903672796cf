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

        public static readonly TesseractEngine Ocr =
            new TesseractEngine("/usr/share/tesseract-ocr/5/tessdata", "eng", EngineMode.Default);

        public static BallotTemplate Template(string typeId = "10")
        {
            var template = new BallotTemplate { DPI = 100, TypeId = typeId, PhysicalWidthMm = 150, PhysicalHeightMm = 200 };
            template.Inside.AdjustmentFields = Marks(AdjustmentMarkType.T, (20, 20), (540, 20), (20, 717), (540, 717));
            template.Outside.AdjustmentFields = Marks(AdjustmentMarkType.RightTack, (20, 20), (540, 20), (20, 717));
            template.Inside.TextFields.Add(NumberField("TypeId", typeId, 200, 30));
            template.Inside.TextFields[0].IsRecognitionField = true;
            return template;
        }

        /// <summary>
        /// The template with every kind of field: a two-line header, strike-out and renumbering
        /// grids and person-vote and list fields of three and two boxes, ballot id and number, an
        /// unlisted affiliation, a write-in name, a blank field, and two stamp fields on the back.
        /// </summary>
        public static BallotTemplate FullTemplate()
        {
            var template = Template();
            var inside = template.Inside;
            inside.TextFields.Add(Field<TextField>("AffiliationName1", 60, 150, 530, 290));
            inside.TextFields.Add(NumberField("BallotId", "2025", 300, 300));
            inside.TextFields.Add(NumberField("BallotNo", "42", 300, 420));
            inside.TextFields.Add(Field<TextField>("UnlistedAffiliation", 60, 460, 280, 520));
            inside.TextFields[2].Pattern = @"^\d{4}$";
            inside.TextFields[3].Pattern = @"^\d+$";
            inside.StrikeoutFields = Grid(60);
            inside.RenumberingFields = Grid(110);
            for (var candidate = 1; candidate <= 3; candidate++)
            {
                inside.PersonVoteFields.Items.Add(Box<PersonVoteField>(candidate, 160));
            }
            for (var candidate = 1; candidate <= 2; candidate++)
            {
                inside.AffiliationSelectionFields.Items.Add(Box<AffiliationSelectorField>(candidate, 210));
            }
            var writeIn = new WriteInField { Id = "WriteIn1" };
            writeIn.NameField.Contour = "60,560 330,560 330,620 60,620 60,560";
            inside.WriteInFields.Items.Add(writeIn);
            inside.BlankRegion.BlankFields.Add(Field<BlankField>("Blank1", 360, 560, 520, 620));
            inside.BlankRegion.BlankFields[0].Rows = inside.BlankRegion.BlankFields[0].Columns = 1;
            template.Outside.StampRegion.ThresholdPercent = 20;
            template.Outside.StampRegion.BlankFields.Add(Field<BlankField>("Stamp1", 100, 200, 200, 300));
            template.Outside.StampRegion.BlankFields.Add(Field<BlankField>("Stamp2", 300, 200, 400, 300));
            template.Outside.StampRegion.BlankFields.ForEach(f => f.Rows = f.Columns = 2);
            return template;
        }

        private static ChangeFields Grid(int left)
        {
            return new ChangeFields { XmlOrigin = $"{left},320", Width = 30, Height = 30, NumRows = 3, RowDistance = 40, NumCols = 1, MaxNumberOfEntries = 3 };
        }

        private static T Box<T>(int candidate, int left) where T : ChangeField, new()
        {
            var box = Field<T>($"{typeof(T).Name}{candidate}", left, 280 + 40 * candidate, left + 30, 310 + 40 * candidate);
            box.CandidateNumber = candidate;
            return box;
        }

        /// <summary>
        /// A cross in a box field.
        /// </summary>
        public static void Cross(Mat canvas, BoundObject field, int thickness = 3)
        {
            var (left, top, right, bottom) = ((int)field.TopLeft.X + 4, (int)field.TopLeft.Y + 4, (int)field.BottomRight.X - 5, (int)field.BottomRight.Y - 5);
            Cv2.Line(canvas, new Point(left, top), new Point(right, bottom), Scalar.Black, thickness);
            Cv2.Line(canvas, new Point(right, top), new Point(left, bottom), Scalar.Black, thickness);
        }

        /// <summary>
        /// The full template's pair as a voter leaves it: strike-out 2, person vote 1 and list 2
        /// crossed, a 2 written in renumbering box 3, the header, id, number and names printed or
        /// written, a scribble in the blank field, and a stamp in the first stamp field.
        /// </summary>
        public static (Mat Front, Mat Back) FullPair(BallotTemplate template)
        {
            var inside = template.Inside;
            var front = Front(template, "10");
            void Print(string text, int x, int y) =>
                Cv2.PutText(front, text, new Point(x, y), HersheyFonts.HersheyTriplex, 1.2, Scalar.Black, 2);
            Print("VENSTRE", 80, 195);
            Print("STORTINGSVALG", 80, 265);
            PrintNumber(front, inside.TextFields[2], "2025");
            PrintNumber(front, inside.TextFields[3], "42");
            foreach (var (text, y) in new[] { ("TO", 505), ("HI", 605) })
            {
                Cv2.PutText(front, text, new Point(80, y), HersheyFonts.HersheySimplex, 1.5, Scalar.Black, 3);
            }
            Cross(front, inside.StrikeoutFields.Items[1]);
            var renumbering = inside.RenumberingFields.Items[2];
            Cv2.PutText(front, "2", new Point((int)renumbering.TopLeft.X + 7, (int)renumbering.BottomRight.Y - 6), HersheyFonts.HersheySimplex, 0.8, Scalar.Black, 3);
            Cross(front, inside.PersonVoteFields.Items[0]);
            Cross(front, inside.AffiliationSelectionFields.Items[1]);
            Cv2.Line(front, new Point(380, 580), new Point(500, 600), Scalar.Black, 3);
            var back = Back(template);
            Cv2.Circle(back, new Point(150, 250), 35, Scalar.Black, 8);
            Cv2.PutText(back, "OK", new Point(125, 262), HersheyFonts.HersheySimplex, 1, Scalar.Black, 3);
            return (Scan(front), Scan(back));
        }

        /// <summary>
        /// Numbers are printed large, with 20 pixels of paper around them in their field: so
        /// Tesseract reads a single word reliably.
        /// </summary>
        private static TextField NumberField(string id, string sample, int left, int top)
        {
            var size = Cv2.GetTextSize(sample, HersheyFonts.HersheyTriplex, 3, 6, out _);
            return Field<TextField>(id, left, top, left + size.Width + 40, top + size.Height + 40);
        }

        private static void PrintNumber(Mat canvas, TextField field, string number)
        {
            Cv2.PutText(canvas, number, new Point((int)field.TopLeft.X + 20, (int)field.BottomRight.Y - 20), HersheyFonts.HersheyTriplex, 3, Scalar.Black, 6);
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
            PrintNumber(canvas, template.Inside.TextFields[0], typeCode);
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
