/*
 * Runs the whole interpretation on generated ballot pages and checks what it reads. BallotPages
 * supplies the template and the images, BallotPreprocessor aligns them, and ScannedBallotPaper
 * reads them using nearest-sample models for letters, digits and checkboxes. The tests then check
 * the fields of BallotPaperOutput and the issues BallotOutputValidator raises. The full pair is
 * interpreted only once, lazily, and two tests share that result. A test that edits the shared
 * output must therefore put it back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BallotTemplates;
using CognitiveToolkit;
using CognitiveToolkit.OpenCvSharp;
using CrossCutting.Generic;
using InterpreterLibrary.Interpreters;
using InterpreterLibrary.Models;
using InterpreterLibrary.Processing;
using NistUtilities.OpenCvSharp;
using OpenCvSharp;
using Xunit;
using static Tests.BallotPages;

namespace Tests
{
    /// <summary>
    /// The trait lets a test runner filter out these tests where native OpenCV is not available.
    /// </summary>
    [Trait("Native", "OpenCV")]
    public class InterpretationTests
    {
        /// <summary>
        /// Each model is written to a temporary file once, when the class is first used, and only
        /// its path is kept.
        /// </summary>
        private static readonly string LetterModel = ModelFiles.Letters();
        private static readonly string DigitModel = ModelFiles.Digits();

        // Checkbox model from a blank, a crossed and a filled field.
        private static readonly string CheckboxModel = ModelFiles.NearestSample(new[] { 0, 1, 2 }.Select(state =>
        {
            // State 0 is a white box, state 2 an all-black box, and state 1 a white box with a
            // cross drawn on it.
            using var box = new Mat(30, 30, MatType.CV_8UC1, state == 2 ? Scalar.Black : Scalar.White);
            if (state == 1)
            {
                // The cross is drawn over a field that spans the whole 30 by 30 box.
                Cross(box, Field<PersonVoteField>("", 0, 0, 30, 30));
            }
            // Each box becomes a 784-float sample. The order of the samples sets the order of the
            // model's outputs.
            return new EmnistAdapter(box).To28X28Floats();
        }).ToArray());

        /// <summary>
        /// Lazy builds and interprets the full pair on first use only.
        /// EveryFieldOfAGeneratedPairIsRead and ValidatorAddsAnIssueForEachFailingCheck share the
        /// result.
        /// </summary>
        private static readonly Lazy<(BallotTemplate Template, BallotPaperOutput Output)> Full = new(() =>
        {
            var template = FullTemplate();
            var (front, back) = FullPair(template);
            return (template, Interpret(Preprocess(front, back, null, template)));
        });

        /// <summary>
        /// With no checkbox interpreter given, the nearest-sample checkbox model is used. Tests
        /// pass a FixedCheckbox instead to force one state and confidence.
        /// </summary>
        private static BallotPaperOutput Interpret(BallotPreprocessor preprocessor, ICheckboxInterpreter<Mat> checkboxes = null)
        {
            // Write-ins are read with the letter model and numbers with the digit model.
            var writeIns = new WriteInInterpreter(new SingleModelCharacterClassifier(LetterModel));
            return new ScannedBallotPaper(preprocessor.Output, Ocr, new NumberInterpreter(DigitModel), writeIns,
                checkboxes ?? new CheckboxClassifier(CheckboxModel)).Interpret().Output;
        }

        private static IssueType[] Issues(BallotPaperOutput output, BallotTemplate template)
        {
            var result = new BallotOutputValidator(output, template).ValidationResult;
            // Asserts that IsValid agrees with an empty issue list. Only the issue types are
            // returned, in the validator's order.
            Assert.Equal(result.Issues.Count == 0, result.IsValid);
            return result.Issues.Select(i => i.Type).ToArray();
        }

        [Fact]
        public void EveryFieldOfAGeneratedPairIsRead()
        {
            var output = Full.Value.Output;

            Assert.Equal(BallotType.Storting2, output.Type);
            // The first stamp field must carry ink, while the second must stay nearly empty.
            Assert.True(output.StampFillPercentages[0] > 20);
            Assert.True(output.StampFillPercentages[1] < 1);
            // Each entry prints as "candidate: 'text'", so one string checks both the candidate
            // number and the text read.
            Assert.Equal(new[] { "2: '35'" }, output.Strikeouts.Select(c => c.ToString()));
            Assert.Equal(new[] { "3: '2'" }, output.Renumberings.Select(c => c.ToString()));
            Assert.Equal(new[] { "1: 'X'" }, output.PersonVotes.Select(c => c.ToString()));
            Assert.Equal(new[] { "2: 'X'" }, output.ListSelections.Select(c => c.ToString()));
            var writeIn = Assert.Single(output.WriteIns);
            // The tuple comparison checks the field index, name and side in one assertion.
            Assert.Equal((1, "HI", TemplateSide.Inside), (writeIn.FieldIndex, writeIn.Name, writeIn.Side));
            Assert.Equal("2025", output.BallotId.InterpretedText);
            Assert.Equal("42", output.BallotNo.InterpretedText);
            Assert.Equal("TO", output.UnlistedAffiliationName.InterpretedText);
            var header = Assert.Single(output.BallotHeaders);
            Assert.Equal(("VENSTRE", "STORTINGSVALG", "AffiliationName1"), (header.AffiliationName, header.ContestName, header.TemplateFieldId));
            Assert.InRange(output.BlankFillPercentage, 1, 50);
            Assert.False(output.HasDirtLines);
        }

        [Fact]
        public void ValidatorAddsAnIssueForEachFailingCheck()
        {
            var (template, output) = Full.Value;
            // Reloading from the Xml gives a separate template, so the stricter patterns leave the
            // shared template unchanged.
            var strict = BallotTemplate.LoadXml(template.Xml);
            // "42" has two digits, so it fails ^\d{3}$. "2025" does not start with 1, and a 90 %
            // stamp threshold sits above the stamp fill that was read.
            strict.Inside.TextFields.Find(f => f.Id == "BallotNo").Pattern = @"^\d{3}$";
            strict.Inside.TextFields.Find(f => f.Id == "BallotId").Pattern = "^1";
            strict.Outside.StampRegion.ThresholdPercent = 90;

            Assert.Empty(Issues(output, template));
            // The validator reports the issues in a fixed order: ballot number, ballot id, then
            // stamp.
            Assert.Equal(new[] { IssueType.BallotNo, IssueType.BallotId, IssueType.MissingStamp }, Issues(output, strict));
            var issues = new BallotOutputValidator(output, strict).ValidationResult.Issues;
            // Each description quotes the text that failed.
            Assert.Equal(("Seddelnummeret 42 har feil format", "Seddel-id 2025 har feil format"),
                (issues[0].Description, issues[1].Description));

            // A renumbering whose text is no number; the shared output gets its text back.
            var renumbering = Assert.Single(output.Renumberings);
            // The text is restored before the assertion runs, so the shared output stays intact
            // even if the check fails.
            var read = renumbering.Text;
            renumbering.Text = "X";
            var withText = Issues(output, template);
            renumbering.Text = read;
            Assert.Equal(new[] { IssueType.InvalidRenumbering }, withText);
        }

        [Fact]
        public void TemplateWithoutAFieldKindLeavesItEmptyAndAWellFormedBallotIsValid()
        {
            // The pages are drawn from a full template while a second copy is stripped, so the ink
            // is still there where the stripped fields used to be.
            var full = FullTemplate();
            var (front, back) = FullPair(full);
            var template = FullTemplate();
            var inside = template.Inside;
            // An empty ChangeFields grid holds no strike-out or renumbering cells.
            inside.StrikeoutFields = new ChangeFields();
            inside.RenumberingFields = new ChangeFields();
            inside.PersonVoteFields.Items.Clear();
            inside.AffiliationSelectionFields.Items.Clear();
            inside.WriteInFields.Items.Clear();
            inside.BlankRegion.BlankFields.Clear();
            // Removing the header field and the unlisted-affiliation field is what leaves
            // BallotHeaders empty and UnlistedAffiliationName null below.
            inside.TextFields.RemoveAll(f => f.Id == "AffiliationName1" || f.Id == "UnlistedAffiliation");

            var output = Interpret(Preprocess(front, back, null, template));

            Assert.Empty(output.Strikeouts);
            Assert.Empty(output.Renumberings);
            Assert.Empty(output.PersonVotes);
            Assert.Empty(output.ListSelections);
            Assert.Empty(output.WriteIns);
            Assert.Empty(output.BallotHeaders);
            Assert.Null(output.UnlistedAffiliationName);
            // With no blank fields, the blank fill is 0 rather than a measured value.
            Assert.Equal(0, output.BlankFillPercentage);
            Assert.Empty(Issues(output, template));
        }

        [Fact]
        public void AnArchShapedWriteInIsReadAndAnEmptyHeaderFieldIsSkipped()
        {
            var template = Template();
            // An arch open at the bottom with the name in its bar: its box centre lies in the opening.
            var writeIn = new WriteInField { Id = "WriteIn1" };
            // The arch spans x 60 to 330 and y 300 to 400. Its bar runs from y 300 to 345 and its
            // opening from x 90 to 300 below that. The box centre, (195, 350), therefore falls in
            // the opening.
            writeIn.NameField.Contour = "90,400 60,400 60,300 330,300 330,400 300,400 300,345 90,345 90,400";
            template.Inside.WriteInFields.Items.Add(writeIn);
            // The header field gets no text drawn in it, so it must be skipped rather than
            // reported empty.
            template.Inside.TextFields.Add(Field<TextField>("AffiliationName1", 60, 600, 530, 680));
            var front = Front(template, "10");
            // "HI" is drawn with its baseline at y 340, inside the arch's bar.
            Cv2.PutText(front, "HI", new Point(80, 340), HersheyFonts.HersheySimplex, 1.5, Scalar.Black, 3);

            var output = Interpret(Preprocess(Scan(front), Scan(Back(template)), null, template));

            Assert.Equal("HI", Assert.Single(output.WriteIns).Name);
            Assert.Empty(output.BallotHeaders);
        }

        [Fact]
        public void UnidentifiedPairGivesOnlyItsTypeAndTheNotIdentifiedIssue()
        {
            // A white page carries no marks, so no template can be matched.
            var blank = Scan(new Mat(Height, Width, MatType.CV_8UC1, Scalar.White));

            // The same Mat is used as both the front and the back.
            var output = Interpret(Preprocess(blank, blank, null, FullTemplate()));

            Assert.Equal(BallotType.Ukjent, output.Type);
            Assert.Empty(output.StampFillPercentages);
            Assert.Empty(output.Strikeouts);
            Assert.Null(output.BallotId);
            // Even with no template passed, the validator still reports NotIdentified.
            Assert.Equal(new[] { IssueType.NotIdentified }, Issues(output, null));
        }

        /// <summary>
        /// Returns one fixed result whatever the image, so the fill thresholds can be tested apart
        /// from the model.
        /// </summary>
        private class FixedCheckbox : ICheckboxInterpreter<Mat>
        {
            private readonly ClassificationResult<CheckboxState> _result;

            public FixedCheckbox(CheckboxState state, float confidence)
            {
                _result = new ClassificationResult<CheckboxState> { Result = state, Confidence = confidence };
            }

            public ClassificationResult<CheckboxState> Interpret(Mat image) => _result;

            public IEnumerable<ClassificationResult<CheckboxState>> InterpretAll(Mat image) => new[] { _result };
        }

        [Fact]
        public void CheckboxStateAndFillThresholdsDecideWhichEntriesStay()
        {
            var template = FullTemplate();
            var (front, back) = FullPair(template);
            // A single stroke in list box 1: enough ink for the checkbox threshold, too little
            // for the list threshold.
            var light = template.Inside.AffiliationSelectionFields.Items[0];
            // A diagonal is drawn from the lower left to the upper right, 4 to 5 pixels inside the
            // box and 3 pixels thick. Offset is added to the template coordinates to place the
            // line on the page.
            Cv2.Line(front, new Point((int)light.TopLeft.X + Offset.X + 4, (int)light.BottomRight.Y + Offset.Y - 5),
                new Point((int)light.BottomRight.X + Offset.X - 5, (int)light.TopLeft.Y + Offset.Y + 4), Scalar.Black, 3);
            // One preprocessed pair serves all four interpretations, and only the checkbox
            // interpreter differs between them.
            using var preprocessor = Preprocess(front, back, null, template);

            var unsure = Interpret(preprocessor, new FixedCheckbox(CheckboxState.Checked, 0.5f));
            var sure = Interpret(preprocessor, new FixedCheckbox(CheckboxState.Checked, 0.95f));
            var filled = Interpret(preprocessor, new FixedCheckbox(CheckboxState.Filled, 0.95f));
            var notChecked = Interpret(preprocessor, new FixedCheckbox(CheckboxState.NotChecked, 0.95f));

            // An unsure cross keeps its measured fill, a sure one reports 35.
            var measured = Assert.Single(unsure.Strikeouts);
            // Below 35, the measured fill is kept as it is, and its text is that fill rounded.
            Assert.InRange(measured.FillPercentage, 15, 34);
            Assert.Equal(Math.Round(measured.FillPercentage).ToString(), measured.Text);
            // The unsure result keeps only list 2, which FullPair marks, while the sure result
            // also keeps the lightly stroked list 1.
            Assert.Equal(new[] { 2 }, unsure.ListSelections.Select(c => c.CandidateNumber));
            Assert.Equal(new[] { 1, 2 }, sure.ListSelections.Select(c => c.CandidateNumber));
            Assert.Equal("35", Assert.Single(sure.Strikeouts).Text);
            // Filled is the token with a fixed 95.
            var vote = Assert.Single(filled.PersonVotes);
            // The Filled state is reported as the þ token with a fill of 95.
            Assert.Equal(("þ", 95f), (vote.Text, vote.FillPercentage));
            Assert.Equal("95", Assert.Single(filled.Strikeouts).Text);
            // A sure NotChecked reports no fill, which every list drops.
            Assert.Empty(notChecked.Strikeouts);
            Assert.Empty(notChecked.Renumberings);
            Assert.Empty(notChecked.PersonVotes);
            Assert.Empty(notChecked.ListSelections);
        }
    }
}
