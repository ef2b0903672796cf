/*
 * Checks how BallotTemplate reads its XML into a field model: adjustment marks, write-in contours,
 * text fields, the strike-out grid and the stamp region. It also checks that saving writes the
 * model back, that too high a version is refused, how change-field grids are numbered, and how GML
 * polygons are read. One XML string serves every test. The file-based tests write it to a random
 * temporary path and delete the file in finally.
 */
using System.IO;
using System.Linq;
using BallotTemplates;
using CrossCutting;
using Xunit;

namespace Tests
{
    public class TemplateTests
    {
        /// <summary>
        /// The template lists two adjustment fields although requiredNumber is 3. Its strike-out
        /// grid is 3 rows by 2 columns, with skip 1 and at most 4 entries.
        /// </summary>
        private const string TemplateXml =
            @"<template xmlns=""urn:scan-omr:template"" version=""0.8.0.0"" DPI=""100"" typeId=""10"" physicalWidthMm=""210"" physicalHeightMm=""297"" id=""Storting"">
  <inside typeId=""10"">
    <adjustmentFields type=""DoubleT"" requiredNumber=""3"" strokeWidth=""4"">
      <adjustmentField id=""A1"" topLeft=""10, 20"" bottomRight=""30.5, 40"" />
      <adjustmentField id=""A2"" topLeft=""700, 20"" bottomRight=""720, 40"" />
    </adjustmentFields>
    <writeInFields isContourVisible=""false"">
      <writeInField id=""WriteIn3"">
        <nameField id=""N3"" topLeft=""0, 0"" bottomRight=""10, 10""><contour>1,2 3.5,4 5,6</contour></nameField>
      </writeInField>
    </writeInFields>
    <textField id=""BallotNo"" pattern=""^\d+$"" topLeft=""50, 60"" bottomRight=""150, 90"" isRecognitionField=""true"" />
    <strikeoutFields origin=""10,20"" width=""5"" height=""4"" numRows=""3"" rowDistance=""8"" numCols=""2"" colDistance=""50"" skip=""1"" maxNumberOfEntries=""4"" />
  </inside>
  <outside>
    <blankRegion id=""Stamp"" thresholdPercent=""30"">
      <blankField id=""S1"" rows=""2"" columns=""3"" topLeft=""1, 2"" bottomRight=""3, 4"" />
    </blankRegion>
  </outside>
</template>";

        [Fact]
        public void LoadAndLoadXmlReadTheFieldsAndSaveWritesThemBack()
        {
            var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            File.WriteAllText(path, TemplateXml);
            try
            {
                var template = BallotTemplate.Load(path);
                var fromXml = BallotTemplate.LoadXml(TemplateXml);
                Assert.Equal(path, template.FileName);
                // A template loaded from a string has an empty FileName but the same Xml as the
                // file-loaded one.
                Assert.Equal("", fromXml.FileName);
                Assert.Equal(template.Xml, fromXml.Xml);

                Assert.Equal("10", template.TypeId);
                Assert.Equal(100, template.DPI);
                var adjustment = template.Inside.AdjustmentFields;
                Assert.Equal(AdjustmentMarkType.DoubleT, adjustment.Type);
                // Items counts the listed fields, 2, not requiredNumber.
                Assert.Equal(2, adjustment.Items.Count);
                Assert.Equal(new PointF(30.5f, 40), adjustment.Items[0].BottomRight);
                // TopRight takes its X from bottomRight and its Y from topLeft. "30.5" shows that
                // decimals are parsed.
                Assert.Equal(new PointF(30.5f, 20), adjustment.Items[0].TopRight);
                Assert.Equal(new PointF(10, 40), adjustment.Items[0].BottomLeft);
                Assert.False(template.Inside.WriteInFields.IsContourVisible);
                // In a contour, spaces separate points and commas separate X from Y, so "1,2 3.5,4
                // 5,6" gives three points.
                Assert.Equal(new[] { new PointF(1, 2), new PointF(3.5f, 4), new PointF(5, 6) },
                    template.Inside.WriteInFields.Items.Single().NameField.BoundingPolygonPoints);
                var ballotNo = template.Inside.TextFields.Single();
                Assert.True(ballotNo.IsRecognitionField);
                Assert.Equal(@"^\d+$", ballotNo.Pattern);
                // A field without a contour has no polygon points.
                Assert.Empty(ballotNo.BoundingPolygonPoints);
                // Six grid cells, less the one skipped, leave 5, and maxNumberOfEntries caps that
                // at 4.
                Assert.Equal(4, template.Inside.StrikeoutFields.Items.Count);
                Assert.Equal(30, template.Outside.StampRegion.ThresholdPercent);
                Assert.Equal(3, template.Outside.StampRegion.BlankFields.Single().Columns);

                // Save writes back to the loaded path, so reloading must yield identical Xml and
                // the changed value.
                template.Inside.TextFields[0].Value = "changed";
                template.Save();
                var saved = BallotTemplate.Load(path);
                Assert.Equal(template.Xml, saved.Xml);
                Assert.Equal("changed", saved.Inside.TextFields[0].Value);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void VersionAboveTheSupportedOneIsRefused()
        {
            var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // Only the last version component is raised, and the file is still refused.
            File.WriteAllText(path, TemplateXml.Replace("0.8.0.0", "0.8.0.1"));
            try
            {
                Assert.Throws<TemplateVersionException>(() => BallotTemplate.Load(path));
            }
            finally
            {
                File.Delete(path);
            }
            // LoadXml applies the same version check as Load.
            Assert.Throws<TemplateVersionException>(() => BallotTemplate.LoadXml(TemplateXml.Replace("0.8.0.0", "1.0")));
        }

        [Fact]
        public void ChangeFieldGridIsNumberedColumnByColumnAfterSkip()
        {
            var grid = BallotTemplate.LoadXml(TemplateXml).Inside.StrikeoutFields;
            var items = grid.Items;

            // Numbering runs down each column. Cell 1 is skipped, so numbers start at 2, and the
            // cap stops the list at 5.
            Assert.Equal(new[] { 2, 3, 4, 5 }, items.Select(i => i.CandidateNumber));
            Assert.All(items, i => Assert.Equal(ChangeFieldType.Strikeout, i.Type));
            Assert.IsType<StrikeoutField>(items[0]);
            Assert.Equal("ChangeField5", items[3].Id);
            // Id 5 is column 1, row 1.
            Assert.Equal(new PointF(60, 28), items[3].TopLeft);
            Assert.Equal(new PointF(65, 32), items[3].BottomRight);
            // A grid given only rows and columns yields no cells.
            Assert.Empty(new ChangeFields { Type = ChangeFieldType.Renumbering, NumRows = 3, NumCols = 2 }.Items);
        }

        [Fact]
        public void ChangeFieldPolygonIsReadFromGmlCoordinates()
        {
            var field = new PersonVoteField { GmlPolygon = "<Polygon><coordinates>1,2 3.5,4,9 7,8</coordinates></Polygon>" };

            // The three-value tuple "3.5,4,9" becomes the point (3.5, 9).
            Assert.Equal(new[] { new PointF(1, 2), new PointF(3.5f, 9), new PointF(7, 8) }, field.BoundingPolygonPoints);
        }
    }
}
