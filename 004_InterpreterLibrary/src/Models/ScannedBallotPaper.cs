/*
 * Turns one preprocessed ballot (front and back images, their template-to-image transforms and the
 * matched template) into a filled BallotPaperOutput. Interpret first copies the detected ballot
 * type, then, only when a template is present, runs a chain of steps. Each step maps template
 * field corners into image pixels, measures ink there, and hands regions to the checkbox
 * classifier, the handwritten-number and write-in interpreters, or the Tesseract engine. Every
 * step reads the preprocessor result and writes into the shared Output object, and none reads what
 * another step wrote. A parallel variant runs the steps on separate tasks and locks the OCR engine
 * around each use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BallotTemplates;
using InterpreterLibrary.Interpreters;
using InterpreterLibrary.Models.Transform;
using InterpreterLibrary.Processing;
using OpenCvSharp;
using OpenCvSharp.Blob;
using Tesseract;
using Rect = OpenCvSharp.Rect;
using ICheckboxInterpreter = CrossCutting.Generic.ICheckboxInterpreter<OpenCvSharp.Mat>;
using INumberInterpreter = CrossCutting.Generic.INumberInterpreter<OpenCvSharp.Mat, OpenCvSharp.Rect>;
using IWriteInInterpreter = CrossCutting.Generic.IWriteInInterpreter<OpenCvSharp.Mat, OpenCvSharp.Rect, OpenCvSharp.Point>;

namespace InterpreterLibrary.Models
{
    /// <summary>
    /// Stores the output of the interpreter.
    /// </summary>
    public class ScannedBallotPaper
    {
        /// <summary>
        /// Minimum fill, in whole percent, that an affiliation selection box must exceed before
        /// DoListSelections records it; 15 when the setting is missing or unparsable.
        /// </summary>
        private int _minFillPercentageForAFfiliationBoxes;
        /// <summary>
        /// Minimum fill, in percent, below which GetCheckboxState skips the classifier and
        /// strikeout and renumbering boxes are dropped; 9.5 when the setting is missing or
        /// unparsable.
        /// </summary>
        private double _minFillPercentageForCheckboxes;
        private readonly INumberInterpreter _numberInterpreter;
        /// <summary>
        /// Shared Tesseract engine; every use in this class is wrapped in lock(_ocrEngine) so that
        /// concurrently running steps never drive it at the same time.
        /// </summary>
        private readonly TesseractEngine _ocrEngine;
        private readonly BallotPreprocessorOutput _preprocessorResult;
        private bool DEBUG_SaveImages;
        private readonly IWriteInInterpreter _writeInInterpreter;
        private readonly ICheckboxInterpreter _checkboxClassifier;

        /// <summary>
        /// Stores the output of the interpreter.
        /// </summary>
        public BallotPaperOutput Output { get; } = new BallotPaperOutput();

        /// <summary>
        /// Interpret the ballot input images.
        /// </summary>
        /// <param name="preprocessorResult">Input.</param>
        /// <param name="ocrEngine">Input.</param>
        /// <param name="numberInterpreter">Input.</param>
        /// <param name="writeInInterpreter">Input.</param>
        /// <param name="checkboxClassifier">Input.</param>
        public ScannedBallotPaper(BallotPreprocessorOutput preprocessorResult,
                                  TesseractEngine ocrEngine,
                                  INumberInterpreter numberInterpreter,
                                  IWriteInInterpreter writeInInterpreter,
                                  ICheckboxInterpreter checkboxClassifier)
        {
            // Runs before the dependencies are stored, so both thresholds hold their final values
            // before any interpretation step can read them.
            ReadAppSettings();

            _preprocessorResult = preprocessorResult;
            _ocrEngine = ocrEngine;
            _numberInterpreter = numberInterpreter;
            _writeInInterpreter = writeInInterpreter;
            _checkboxClassifier = checkboxClassifier;
            // The dirt-line checker comes from the preprocessing stage and is handed to Output
            // once, before any step adds results to it.
            Output.SetDirtLineChecker(_preprocessorResult.GetDirtLineChecker());
        }

        private void ReadAppSettings()
        {
            // TryParse fails on a missing key, because AppSettings returns null, so an absent
            // setting falls back to the default. This integer parse uses the current culture.
            if (!int.TryParse(System.Configuration.ConfigurationManager.AppSettings["MinFillPercentageForAFfiliationBoxes"], out _minFillPercentageForAFfiliationBoxes))
            {
                _minFillPercentageForAFfiliationBoxes = 15;
            }

            // NumberStyles.Any with the invariant culture accepts "9.5" whatever the machine's
            // locale; with a culture that uses a comma decimal separator, "9.5" would not parse as
            // nine and a half.
            if (!double.TryParse(System.Configuration.ConfigurationManager.AppSettings["MinFillPercentageForCheckboxes"], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out _minFillPercentageForCheckboxes))
            {
                _minFillPercentageForCheckboxes = 9.5;
            }
        }

        /// <summary>
        /// Interprets the ballot input images.
        /// </summary>
        /// <returns>The interpretation results.</returns>
        public ScannedBallotPaper Interpret()
        {
            // The sequential path is the one used; InterpretParallell runs the same steps on tasks
            // instead.
            return InterpretSequentially();
        }

        private ScannedBallotPaper InterpretSequentially()
        {
            // The type and its confidence are copied even when no template was matched, so Output
            // always reports what the preprocessor detected.
            DoTemplate();
            // Every later step dereferences Template, so all of them are skipped when the
            // preprocessor found none, and Output then holds only the type fields.
            if (Template is not null)
            {
                DoStamps();
                DoStrikeouts();
                DoRenumberings();
                DoPersonVotes();
                DoListSelections();
                DoWriteIns();
                FindBallotId();
                DoHeaders();
                FindBallotNumber();
                FindUnlistedAffiliationName();
                DoBlanks();
            }
            // Returns the same instance, so a caller can chain Interpret() and then read Output.
            return this;
        }

        private ScannedBallotPaper InterpretParallell()
        {
            DoTemplate();
            if (Template is not null)
            {
                // Each action runs on its own task. The checkbox-based steps are bundled into
                // DoTheRest, so they run one after another inside a single task. WaitAll inside
                // the helper blocks until every task ends, and the summed milliseconds are kept in
                // runtime.
                var runtime = ExecuteParallellAndRecordTime(DoStamps,
                    DoWriteIns, FindBallotId, FindBallotNumber, DoHeaders, FindUnlistedAffiliationName,
                    DoBlanks, DoTheRest).Sum(p => p.elapsedTime);
            }
            return this;
        }

        /// <summary>
        /// Runs the four front-side checkbox steps in sequence, giving the parallel path a single
        /// task for them.
        /// </summary>
        private void DoTheRest()
        {
            DoRenumberings();
            DoStrikeouts();
            DoPersonVotes();
            DoListSelections();
        }

        /// <summary>
        /// Runs the steps in the sequential order but without FindUnlistedAffiliationName; DoBlanks
        /// comes after DoHeaders and FindBallotNumber as in Interpret.
        /// </summary>
        private void DoEverything()
        {
            DoStamps();
            DoStrikeouts();
            DoRenumberings();
            DoPersonVotes();
            DoListSelections();
            DoWriteIns();
            FindBallotId();
            FindBallotNumber();
            DoHeaders();
            DoBlanks();
        }

        /// <summary>
        /// Runs the checkbox steps that go through GetCheckboxState, except renumberings.
        /// </summary>
        private void DoCheckboxes()
        {
            DoStrikeouts();
            DoPersonVotes();
            DoListSelections();
        }

        /// <summary>
        /// Runs the three single text-field readers in a row.
        /// </summary>
        private void DoTextFields()
        {
            FindBallotId();
            FindBallotNumber();
            FindUnlistedAffiliationName();
        }

        /// <summary>
        /// Reads the handwritten name in the "UnlistedAffiliation" text field of the inside
        /// template. The field's rectangle is cut from the front image and read by the write-in
        /// interpreter, which here gets 0 as its second argument; DoWriteIns passes Template.DPI.
        /// </summary>
        private void FindUnlistedAffiliationName()
        {
            //Unlisted Affiliation Name
            var writeInField = Template.Inside.TextFields.Find(tf => tf.Id == "UnlistedAffiliation");
            // Templates without this field leave Output.UnlistedAffiliationName untouched.
            if (writeInField is null)
            {
                return;
            }
            var rect = TemplateFieldCoordinatesToOpenCvRect(writeInField.TopLeft, writeInField.BottomRight, _preprocessorResult.FrontTransform);
            // SubMat shares pixel data with FrontImage and is not disposed here.
            var result = _writeInInterpreter.InterpretFull(_preprocessorResult.FrontImage.SubMat(rect), 0);
            var interpretedName = result.RawText;
            // Only the interpretation elements of type ImageElementInterpretations<Point, Mat>
            // count towards the confidence; other kinds of elements are ignored.
            var contours = result.Interpretations.OfType<CrossCutting.Generic.ImageElementInterpretations<Point, Mat>>().ToArray();
            float confidance;
            // Averages the confidence of each element's first interpretation. For two elements
            // whose first confidences are 0.8 and 0.6, the result is 0.7. First() throws if an
            // element carries no interpretations.
            if (contours.Any())
            {
                confidance = contours.Average(i => i.Interpretations.First().Confidence);
            }
            else
            {
                // With no elements to average, the raw text is reported with full confidence.
                confidance = 1f; //Default
            }
            Output.UnlistedAffiliationName = new()
            {
                Confidence = confidance,
                InterpretedText = interpretedName
            };
        }

        /// <summary>
        /// Starts one task per action, times each with a stopwatch, and returns (method name,
        /// milliseconds) pairs with the slowest first.
        /// </summary>
        private (string name, double elapsedTime)[] ExecuteParallellAndRecordTime(params Action[] actions)
        {
            // The tasks are collected so that WaitAll can join them; an exception thrown by any
            // action surfaces from WaitAll as an AggregateException.
            var tasks = new List<Task>();
            // Appended to by several tasks at once, hence the lock around each Add.
            var list = new List<(string name, double elapsedTime)>();

            foreach (Action action in actions)
            {
                // The lambda captures the loop variable; a foreach variable is fresh on each
                // iteration, so each task runs its own action.
                tasks.Add(Task.Factory.StartNew(() =>
                {
                    var watch = System.Diagnostics.Stopwatch.StartNew();
                    action();
                    watch.Stop();
                    // List<T> is not thread-safe; without the lock, concurrent Adds could lose
                    // entries or corrupt the list.
                    lock (list)
                    {
                        list.Add((action.Method.Name, watch.Elapsed.TotalMilliseconds));
                    }
                }));
            }

            Task.WaitAll(tasks.ToArray());

            // Sorted by elapsed time, descending, so the slowest step comes first.
            return list.OrderByDescending(p => p.elapsedTime).ToArray();
        }

        /// <summary>
        /// Null when the preprocessor matched no template; Interpret then skips every field step.
        /// </summary>
        public BallotTemplate Template => _preprocessorResult.Template;

        /// <summary>
        /// When true, DoWriteIns and the two mask builders write intermediate images into
        /// DebugImageDirectory, which must then point to an existing folder.
        /// </summary>
        public bool DebugMode { get; set; }

        /// <summary>
        /// Directory path to store debug images in debug mode.
        /// </summary>
        public string DebugImageDirectory { get; set; }

        private void DoTemplate()
        {
            Output.Type = _preprocessorResult.Type;
            Output.TypeConfidence = _preprocessorResult.TypeConfidence;
        }

        /// <summary>
        /// Stamp fields belong to the outside template, so they are read from the back image
        /// through BackTransform. One fill value is added per blank field, in template order.
        /// </summary>
        private void DoStamps()
        {
            foreach (var @field in Template.Outside.StampRegion.BlankFields)
            {
                var rect = TemplateFieldCoordinatesToOpenCvRect(@field.TopLeft, @field.BottomRight,
                                                                _preprocessorResult.BackTransform);
                // The field is measured as a grid of Columns by Rows cells, and
                // GetMaxFillPercentage returns the value for the grid. Since the name says max,
                // one well-stamped cell can carry a field whose other cells are light.
                var fillPercentage = _preprocessorResult.BackImage.GetMaxFillPercentage(rect, @field.Columns,
                                                                                        @field.Rows);
                Output.AddStampFillPercentage(Convert.ToSingle(fillPercentage));
            }
        }

        /// <summary>
        /// Records every strikeout box that either got a non-empty state from GetCheckboxState or
        /// has a fill above the checkbox threshold.
        /// </summary>
        private void DoStrikeouts()
        {
            foreach (var field in Template.Inside.StrikeoutFields.Items)
            {
                var fieldData = GetCheckboxState(field);
                var state = fieldData.state;
                var percentage = fieldData.percentage;
                // A box is skipped only when both conditions hold. An unsure NotChecked result
                // with 20% fill has an empty state but passes, and is recorded with an empty
                // state.
                if (string.IsNullOrEmpty(state) && percentage <= _minFillPercentageForCheckboxes)
                {
                    continue;
                }
                // The text is the fill rounded to an integer. Convert.ToInt32 rounds halves to
                // even, so 12.5 becomes "12". A confident Checked result yields "35".
                Output.AddStrikeout(new Strikeout(field.CandidateNumber, Convert.ToInt32((double)percentage).ToString(),
                                                  Convert.ToSingle(percentage), field));
            }
        }

        private void DoRenumberings()
        {
            //Renumberings
            foreach(var field in Template.Inside.RenumberingFields.Items)
            {
                // Only the fill is used here, but the classifier still runs inside
                // GetCheckboxState and can change that fill: a confident NotChecked reports 0, so
                // the box is dropped.
                var fieldData = GetCheckboxState(field);
                // Renumberings are filtered on fill alone; the text stored is the number written
                // in the box, whatever state the classifier gave.
                if (fieldData.percentage <= _minFillPercentageForCheckboxes)
                {
                    continue;
                }

                // The same field rectangle as in GetCheckboxState, clamped to the front image so
                // the number interpreter never gets coordinates outside it.
                var rect = KeepRectInsideImage(
                    TemplateFieldCoordinatesToOpenCvRect(field.TopLeft, field.BottomRight, _preprocessorResult.FrontTransform),
                    _preprocessorResult.FrontImage);
                // The stored number is the number interpreter's best candidate for the box, and
                // the fill comes from GetCheckboxState.
                Output.AddRenumbering(new Renumbering(field.CandidateNumber, ProcessHandwrittenNumber(_preprocessorResult.FrontImage, rect),
                                                      Convert.ToSingle(fieldData.percentage), field));
            }
        }

        /// <summary>
        /// Records a person vote for every box whose state is non-empty, that is "X" for Checked or
        /// the 'þ' token for any other classifier state. Fill alone never adds a vote.
        /// </summary>
        private void DoPersonVotes()
        {
            //PersonVotes
            foreach (var field in Template.Inside.PersonVoteFields.Items)
            {
                var fieldData = GetCheckboxState(field);
                if (string.IsNullOrEmpty(fieldData.state))
                {
                    continue;
                }

                Output.AddPersonVote(new PersonVote(field.CandidateNumber, fieldData.state,
                                                    Convert.ToSingle(fieldData.percentage), field));
            }
        }

        /// <summary>
        /// Collects every write-in field on both sides whose name field has a contour, together
        /// with the image, transform and side it must be read from. Union removes entries whose
        /// properties are all equal; because Side differs between the two sources, an inside entry
        /// never merges with an outside one. Fields without a contour string are never considered.
        /// </summary>
        private void DoWriteIns()
        {
            //Writeins
            var writeinCandidateHandwritings = Template.Inside.WriteInFields.Items
                .Where(wf => !string.IsNullOrEmpty(wf.NameField?.Contour))
                .Select(wf => new
                {
                    Field = wf,
                    IsContourVisible = Template.Inside.WriteInFields.IsContourVisible,
                    SourceImage = _preprocessorResult.FrontImage,
                    Transform = _preprocessorResult.FrontTransform,
                    Side = TemplateSide.Inside
                })
                .Union(Template.Outside.WriteInFields.Items
                    .Where(wf => !string.IsNullOrEmpty(wf.NameField?.Contour))
                    .Select(wf => new
                    {
                        Field = wf,
                        IsContourVisible = Template.Outside.WriteInFields.IsContourVisible,
                        SourceImage = _preprocessorResult.BackImage,
                        Transform = _preprocessorResult.BackTransform,
                        Side = TemplateSide.Outside
                    })
                ).ToList();
            // Nothing to read when neither side has a write-in field with a contour.
            if (!writeinCandidateHandwritings.Any())
            {
                return;
            }

            // Used only to name the debug image file.
            var temporalMat = _preprocessorResult.FrontImage;
            foreach (var item in writeinCandidateHandwritings)
            {
                // When the template marks the contour as printed on the paper, the exact polygon
                // is masked. Otherwise the convex hull of the contour points is used.
                Mat maskedImage = item.IsContourVisible
                    ? GetMaskedWriteInImage(item.Field, item.SourceImage, item.Transform)
                    : GetConvexHullWriteInImage(item.Field, item.SourceImage, item.Transform);

                if (DebugMode)
                {
                    maskedImage.SaveImage(
                        Path.Combine(
                            DebugImageDirectory,
                            $"{maskedImage.GetHashCode()}{DateTime.Now.Ticks}-maskedImage.tiff"));
                }

                // The horizontal maximum density of the masked image acts as the ink measure. A
                // value of 2 or less counts as an empty field.
                var density = maskedImage.GetHorizontalMaxDensity();
                const double threshold = 2d;
                // An empty field is skipped, and its Mat is disposed first because it holds native
                // memory.
                if (density <= threshold)
                {
                    maskedImage.Dispose();
                    continue;
                }

                // The index is everything from the first digit of the field Id onwards, so an Id
                // such as "Field12" gives 12. An Id without digits, or with letters after the
                // first digit, makes int.Parse throw.
                var writeinIndex = int.Parse(new string(item.Field.Id.SkipWhile(c => !char.IsDigit(c)).ToArray()));

                // The write-in interpreter gets the template DPI as its second argument; the text
                // is kept raw, without a confidence.
                var rawName = _writeInInterpreter.InterpretFull(maskedImage, Template.DPI).RawText;
                // '?' is not allowed in Windows file names, so it is replaced with '#' before the
                // recognized text becomes part of the debug file name.
                if (DebugMode)
                {
                    maskedImage.SaveImage(
                        Path.Combine(
                            DebugImageDirectory,
                            $"{temporalMat.GetHashCode()}-{writeinIndex}-{rawName.Replace('?', '#')}.bmp"));
                }

                // Only the name is read here. Affiliation stays empty with 0 fill, and the density
                // is stored as the name's fill percentage.
                var interpretedWriteIn = new WriteIn
                {
                    FieldIndex = writeinIndex,
                    Name = rawName,
                    NameFillPercentage = (float)density,
                    Affiliation = "",
                    AffiliationFillPercentage = 0,
                    TemplateField = item.Field,
                    Side = item.Side
                };
                // The masked image is disposed after its last use; Output keeps only the text and
                // the numbers.
                Output.AddWriteIn(interpretedWriteIn);
                maskedImage.Dispose();
            }
        }

        /// <summary>
        /// Builds a white-backed crop of the source image that keeps only the pixels inside the
        /// field's contour polygon. The contour string holds space-separated "x,y" pairs in
        /// template coordinates. Each pair's first and last parts become a point, which is mapped
        /// through the transform into image pixels and truncated to integers.
        /// </summary>
        private Mat GetMaskedWriteInImage(WriteInField field, Mat src, IPointTransformer transform)
        {
            //Get contour
            var points = field.NameField.Contour
                .Split(' ')
                .Select(part => new { part, coords = part.Split(',') })
                .Select(a => transform
                .TransformPoint((CrossCutting.PointF)new System.Drawing.PointF(int.Parse(a.coords.First()), int.Parse(a.coords.Last()))))
                .Select(p => new Point((int)p.X, (int)p.Y))
                .ToArray();

            //Compute rect around
            var minx = points.Min(p => p.X);
            // The bounding box of the transformed points sets the size and position of the cropped
            // Mat.
            var miny = points.Min(p => p.Y);
            var maxx = points.Max(p => p.X);
            var maxy = points.Max(p => p.Y);

            //Create mat with rect
            var areaRect = Rect.FromLTRB(minx, miny, maxx, maxy);
            // Its return value is not used; Rect is a struct, so areaRect is passed by value.
            Utils.FuzzyTrim(src, areaRect);
            // The masker works on the bounding area of src, with white as the fill colour.
            var masker = new MatMasker(src, areaRect, Scalar.White);

            //Normalize the points to fit the new Mat
            var normalizedPoints = points.Select(p => p - new Point(minx, miny));

            //Mask
            var result = masker.ApplyPolygonMask(normalizedPoints.ToArray());

            // Saves the masked crop when DebugMode is on; the name combines the hash code and the
            // current ticks.
            if (DebugMode)
            {
                result.SaveImage(
                    Path.Combine(
                        DebugImageDirectory,
                        $"{result.GetHashCode()}{DateTime.Now.Ticks}-maskedImage.tiff"));
            }
            return result;
        }

        /// <summary>
        /// Like GetMaskedWriteInImage, but the mask is the convex hull of the transformed contour
        /// points, so concave dents in the contour are filled in. ConvexHull is called with
        /// clockwise set to false.
        /// </summary>
        private Mat GetConvexHullWriteInImage(WriteInField field, Mat src, IPointTransformer transform)
        {
            //Get contour
            var points = Cv2.ConvexHull(
                field.NameField.Contour
                .Split(' ')
                .Select(part => new { part, coords = part.Split(',') })
                .Select(a => new
                {
                    a,
                    p = transform
                    .TransformPoint((CrossCutting.PointF)new System.Drawing.PointF(int.Parse(a.coords.First()), int.Parse(a.coords.Last())))
                })
                .Select(a => new Point((int)a.p.X, (int)a.p.Y))
                .ToArray(), false);

            //Compute rect around
            var minx = points.Min(p => p.X);
            // The hull's bounding box sets the crop, and the hull points are shifted by its
            // top-left corner so they are relative to the crop.
            var miny = points.Min(p => p.Y);
            var maxx = points.Max(p => p.X);
            var maxy = points.Max(p => p.Y);

            //Create mat with rect
            var areaRect = Rect.FromLTRB(minx, miny, maxx, maxy);
            // As in GetMaskedWriteInImage, the returned value is discarded.
            Utils.FuzzyTrim(src, areaRect);
            var masker = new MatMasker(src, areaRect, Scalar.White);

            //Normalize the points to fit the new Mat
            var normalizedPoints = points.Select(p => p - new Point(minx, miny));

            //Mask
            var result = masker.ApplyPolygonMask(normalizedPoints.ToArray());

            // Saves the masked crop when DebugMode is on, named the same way as in
            // GetMaskedWriteInImage.
            if (DebugMode)
            {
                result.SaveImage(
                    Path.Combine(
                        DebugImageDirectory,
                        $"{result.GetHashCode()}{DateTime.Now.Ticks}-maskedImage.tiff"));
            }
            return result;
        }

        /// <summary>
        /// Asks the number interpreter for candidates in the area and returns the text of the
        /// candidate with the highest score. First() throws if the interpreter returns no
        /// candidates.
        /// </summary>
        private string ProcessHandwrittenNumber(Mat sourceImage, Rect area)
        {
            var selected = _numberInterpreter.Interpret(sourceImage, new Rect(area.X, area.Y, area.Width, area.Height)).OrderByDescending(p => p.Item2).First();
            return selected.Item1.ToString();
        }

        /// <summary>
        /// Records an affiliation selection for every box whose fill, after GetCheckboxState, is
        /// above the affiliation threshold. The state is not checked, so an unsure NotChecked box
        /// can be stored with an empty state.
        /// </summary>
        private void DoListSelections()
        {
            //ListSelections
            foreach (var field in Template.Inside.AffiliationSelectionFields.Items)
            {
                var fieldData = GetCheckboxState(field);
                var state = fieldData.state;
                var percentage = fieldData.percentage;
                // The integer threshold (default 15) is compared with a double fill; exactly 15.0
                // is dropped, while 15.01 passes.
                if (percentage <= _minFillPercentageForAFfiliationBoxes)
                {
                    continue;
                }

                Output.AddListSelection(new ListSelection(field.CandidateNumber, state, Convert.ToSingle(percentage), field));
            }
        }

        /// <summary>
        /// Returns a state token and a fill percentage for a front-side box. The fill is measured
        /// first, and the classifier is consulted only when the fill reaches the checkbox
        /// threshold. Every caller goes through this method, so its fixed values (0, 35, 95) decide
        /// which boxes those callers keep.
        /// </summary>
        private (string state, double percentage) GetCheckboxState(BoundObject field)
        {
            DEBUG_SaveImages = false;

            //Find the state and percentage of the writeable space of the field.
            var rect = KeepRectInsideImage(
                TemplateFieldCoordinatesToOpenCvRect(
                    field.TopLeft,
                    field.BottomRight,
                    _preprocessorResult.FrontTransform),
                _preprocessorResult.FrontImage);
            // A field that lies fully outside the image is clamped to an empty rect by
            // KeepRectInsideImage; it reports no state and 0 fill instead of dividing by zero.
            if (rect.Width == 0 || rect.Height == 0)
            {
                return ("", 0);
            }
            double numPixels = _preprocessorResult.FrontImage.GetNumberOfNonWhitePixelsInImage(rect);
            // Fill is the share of non-white pixels. For example, a 30 by 20 box has 600 pixels,
            // and 90 of them non-white gives 15%.
            double percentage = 100.0 * numPixels / (rect.Width * rect.Height);

            // Strictly below the threshold skips the classifier, so a fill of exactly 9.5 is still
            // classified, while callers that test <= 9.5 would drop it.
            if (percentage < _minFillPercentageForCheckboxes)
            {
                return ("", percentage);
            }
            // SubMat shares pixel data with FrontImage, so the classifier sees the original pixels
            // without a copy.
            var classification = _checkboxClassifier.Interpret(_preprocessorResult.FrontImage.SubMat(rect));
            switch (classification.Result)
            {
                case CrossCutting.Generic.CheckboxState.Checked:
                    // A confident Checked result reports a fixed 35 rather than the measured fill,
                    // so callers see one value for every sure cross; below 0.9 confidence the
                    // measured fill passes through.
                    return (classification.Confidence > 0.9 ? ("X", 35) : ("X", percentage));
                case CrossCutting.Generic.CheckboxState.NotChecked:
                    // A confident NotChecked result reports 0 fill, so DoRenumberings and
                    // DoListSelections drop it even when ink covered the box; an unsure NotChecked
                    // keeps its measured fill and can still pass those thresholds.
                    return (classification.Confidence > 0.9 ? ("", 0) : ("", percentage));
                // Any state other than Checked or NotChecked is reported as the 'þ' token with a fixed
                // 95 fill, which clears every threshold in this class.
                default:
                    // no classification => treat as token
                    return ('þ'.ToString(), 95);
            }
        }

        /// <summary>
        /// Reads the "BallotId" text field of the inside template as numeric text from the front
        /// image. Templates without the field leave Output.BallotId unset.
        /// </summary>
        private void FindBallotId()
        {
            //TextFields
            //BallotId
            var ballotIdTf = Template.Inside.TextFields.Find(tf => tf.Id == "BallotId");
            if (ballotIdTf is null)
            {
                return;
            }
            var ballotIdRect = TemplateFieldCoordinatesToOpenCvRect(ballotIdTf.TopLeft, ballotIdTf.BottomRight, _preprocessorResult.FrontTransform);
            // Locked because the engine is shared with FindBallotNumber and DoHeaders, which may
            // run on other tasks.
            lock (_ocrEngine)
            {
                Output.BallotId = _ocrEngine.ProcessNumericText(_preprocessorResult.FrontImage, ballotIdRect);
            }
        }

        /// <summary>
        /// Reads every inside text field whose Id starts with "AffiliationName", ignoring case.
        /// Each field is expected to show two printed lines, an affiliation name and a contest
        /// name, and both are read by OCR.
        /// </summary>
        private void DoHeaders()
        {
            //TextFields
            //Affiliation names
            foreach (var tf in Template.Inside.TextFields.Where(tf => tf.Id.StartsWith("AffiliationName", StringComparison.CurrentCultureIgnoreCase)))
            {
                // The rectangle is not clamped here, so the field must map inside the front image
                // for SubMat to succeed.
                var rect = TemplateFieldCoordinatesToOpenCvRect(tf.TopLeft, tf.BottomRight, _preprocessorResult.FrontTransform);
                using var submat = _preprocessorResult.FrontImage.SubMat(rect);
                using var inverted = new Mat();
                // Inverting turns dark ink into the non-zero foreground that the blob labeler
                // counts.
                Cv2.BitwiseNot(submat, inverted);
                var blobs = new CvBlobs();
                // The return value of Label is discarded; the labelled blobs are read from the
                // blobs collection.
                _ = CvBlobLib.Label(inverted, blobs);
                // Blobs are grouped by the Y of their top edge with a tolerance of 50 pixels.
                // Groups with a single blob are dropped, so lone specks do not count as a line.
                var blobgroups = blobs.Values.GroupWithTolerance(50d, blob => blob.Rect.TopLeft.Y)
                    .Where(p => p.Count() > 1).ToList();
                // A field with no such line, such as an empty one, has no header to read.
                if (!blobgroups.Any())
                {
                    continue;
                }
                // The contour points of all blobs in the first group are merged, and their
                // bounding box becomes the affiliation name region.
                var affiliationNameBlob = blobgroups.FirstOrDefault()?.SelectMany(p => p.Contour.ConvertToPolygon());
                var affiliationNameRect = Cv2.BoundingRect(affiliationNameBlob);

                // The last group becomes the contest name. When only one group survives, both
                // names are read from the same region.
                var contestNameBlob = blobgroups.LastOrDefault()?.SelectMany(p => p.Contour.ConvertToPolygon());
                var contestNameRect = Cv2.BoundingRect(contestNameBlob);

                // Padding and OCR both run under the engine lock; the padded Mats are disposed
                // when the lock block ends.
                lock (_ocrEngine)
                {
                    using var paddedAffiliationName = PadBlobImage(submat, affiliationNameRect);
                    using var paddedContestName = PadBlobImage(submat, contestNameRect);
                    var affiliationNameResult = _ocrEngine.ProcessText(paddedAffiliationName);
                    var contestNameResult = _ocrEngine.ProcessText(paddedContestName);

                    Output.AddAffiliationName(new BallotHeaderResult
                    {
                        AffiliationName = affiliationNameResult.InterpretedText,
                        AffiliationNameConfidence = affiliationNameResult.Confidence,
                        ContestName = contestNameResult.InterpretedText,
                        ContestNameConfidence = contestNameResult.Confidence,
                        TemplateFieldId = tf.Id
                    });
                }
            }
        }

        /// <summary>
        /// Copies the roi of mainImage into the centre of a new white Mat with a margin on every
        /// side. The caller owns and must dispose the result. The roi must lie inside mainImage.
        /// </summary>
        internal static Mat PadBlobImage(Mat mainImage, Rect roi)
        {
            // The margin is 20% of the roi height, truncated, and at least 1. A height of 30 gives
            // 6, so a 100 by 30 roi becomes 112 by 42; a height of 3 gives 0.6, which rounds down
            // to 0 and is raised to 1.
            var minPad = Math.Max((int)(roi.Height * .2), 1);
            // The new Mat takes its pixel type from the source so that CopyTo can write into it
            // directly.
            var padded = new Mat(new Size(roi.Width + (2 * minPad), roi.Height + (2 * minPad)),
                mainImage.Type(),
                Scalar.White);
            // Row and column ranges taken from the roi.
            using var blobImage = mainImage.SubMat(roi.Top, roi.Top + roi.Height, roi.Left, roi.Left + roi.Width);
            // A view of the padded Mat offset by the margin; writing into it fills the centre of
            // padded.
            using var paddedRow = padded.SubMat(minPad, minPad + blobImage.Height,
                                        minPad, minPad + blobImage.Width);
            // CopyTo into a SubMat view writes through to padded, which is why the view is not
            // returned itself.
            blobImage.CopyTo(paddedRow);
            return padded;
        }

   
        /// <summary>
        /// Reads the "BallotNo" text field of the inside template as numeric text from the front
        /// image. Templates without the field leave Output.BallotNo unset.
        /// </summary>
        private void FindBallotNumber()
        {
            //TextFields
            //BallotNo
            var ballotNoTf = Template.Inside.TextFields.Find(tf => tf.Id == "BallotNo");
            if (ballotNoTf is null)
            {
                return;
            }
            var rect = TemplateFieldCoordinatesToOpenCvRect(ballotNoTf.TopLeft, ballotNoTf.BottomRight, _preprocessorResult.FrontTransform);
            // Same engine lock as FindBallotId and DoHeaders.
            lock (_ocrEngine)
            {
                Output.BallotNo = _ocrEngine.ProcessNumericText(_preprocessorResult.FrontImage, rect);
            }
        }

        /// <summary>
        /// Sets BlankFillPercentage to the highest grid fill found over all blank fields of the
        /// inside template. It stays 0 when there are none.
        /// </summary>
        private void DoBlanks()
        {
            // Reset first, because the loop only ever raises the value.
            Output.BlankFillPercentage = 0;
            Template.Inside.BlankRegion.BlankFields.ForEach(
                field =>
                {
                    var rect = TemplateFieldCoordinatesToOpenCvRect(field.TopLeft, field.BottomRight,
                        _preprocessorResult.FrontTransform);
                    // The field rectangle is clamped to the front image on all four sides before
                    // measuring.
                    var usableRect = Rect.FromLTRB(Math.Max(0, rect.Left), Math.Max(0, rect.Top),
                        Math.Min(rect.Right, _preprocessorResult.FrontImage.Width),
                        Math.Min(rect.Bottom, _preprocessorResult.FrontImage.Height));
                    // Math.Max compares the stored int with the double fill, and the cast
                    // truncates, so 12.8 is stored as 12.
                    Output.BlankFillPercentage = (int)Math.Max(
                        Output.BlankFillPercentage,
                        _preprocessorResult.FrontImage.GetMaxFillPercentage(usableRect, field.Columns,
                            field.Rows));
                });
        }

        /// <summary>
        /// Maps the template's top-left and bottom-right corners through the transform into image
        /// pixels. Coordinates are truncated toward zero, and right and bottom are reduced by one
        /// before the rect is built.
        /// </summary>
        private static Rect TemplateFieldCoordinatesToOpenCvRect(CrossCutting.PointF topLeft, CrossCutting.PointF bottomRight,
            IPointTransformer transform)
        {
            var topleft_ = transform.TransformPoint(topLeft);
            var bottomright_ = transform.TransformPoint(bottomRight);
            return Rect.FromLTRB((int)topleft_.X, (int)topleft_.Y, (int)bottomright_.X - 1, (int)bottomright_.Y - 1);
        }

        /// <summary>
        /// Modifies the rect if it's outside the image (min 0, max width/height).
        /// </summary>
        /// <param name="rect">Rect to check.</param>
        /// <param name="image">Image to check against.</param>
        private static Rect KeepRectInsideImage(Rect rect, Mat image)
        {
            // Left and top are raised to at least 0, and right and bottom lowered to at most the
            // image width and height.
            int left = Math.Max(rect.Left, 0);
            int right = Math.Min(rect.Right, image.Width);
            int top = Math.Max(rect.Top, 0);
            int bottom = Math.Min(rect.Bottom, image.Height);
            // A rect that still has positive width and height after clamping is kept.
            if (left < right && top < bottom)
                return new Rect(left, top, right - left, bottom - top);
            else
            {
                // Nothing of the rect lies inside the image, so a zero-size rect is returned;
                // GetCheckboxState checks for this case.
                return new Rect(0, 0, 0, 0);
            }
        }
    }
}
