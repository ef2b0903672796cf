/*
 * Checks an interpreted ballot against its template once, in the constructor, and collects every
 * problem found in ValidationResult. A ballot whose type is Ukjent gets a single NotIdentified
 * issue and nothing else is checked. Otherwise the BallotNo and BallotId texts must match the
 * regex patterns of the template's inside text fields with those Ids. The first stamp fill
 * percentage must reach the outside stamp region threshold, and each renumbering must parse as an
 * integer. Later checks still run after a failure, so one ballot can collect several issues.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using BallotTemplates;
using InterpreterLibrary.Models;

namespace InterpreterLibrary.Processing
{
    public class BallotOutputValidator
    {
        private readonly BallotPaperOutput _dataToValidate;
        private readonly BallotTemplate _template;
        
        public BallotOutputValidator(BallotPaperOutput dataToValidate, BallotTemplate template)
        {
            _dataToValidate = dataToValidate;
            _template = template;
            // Validation runs here, so ValidationResult is complete as soon as the object exists;
            // the property initializer has already created it before this body runs.
            Validate();
        }
        
        public ValidationResult ValidationResult { get; } = new ValidationResult();

        private void Validate()
        {
            // Starts valid; every check below only ever sets it to false, never back to true.
            ValidationResult.IsValid = true;
            if (_dataToValidate.Type == BallotType.Ukjent)
            {
                ValidationResult.IsValid = false;
                ValidationResult.Issues.Add(new BallotIssue
                {
                    Description = "Ballot paper didn't match any template",
                    Type = IssueType.NotIdentified
                });
                // Returning here means no template fields are looked up for an unidentified
                // ballot.
                return;
            }

            var ballotNoTemplate = _template.Inside.TextFields.Find(tf => tf.Id == "BallotNo");
            if (!Regex.IsMatch(_dataToValidate.BallotNo.InterpretedText, ballotNoTemplate.Pattern))
            {
                ValidationResult.Issues.Add(new BallotIssue
                {
                    Type = IssueType.BallotNo,
                    Description = $"Seddelnummeret {_dataToValidate.BallotNo} har feil format",
                });
                ValidationResult.IsValid = false;
            }

            var ballotIdTemplate = _template.Inside.TextFields.Find(tf => tf.Id == "BallotId");
            if (!Regex.IsMatch(_dataToValidate.BallotId.InterpretedText, ballotIdTemplate.Pattern))
            {
                ValidationResult.Issues.Add(new BallotIssue
                {
                    Type = IssueType.BallotId,
                    Description = $"Seddel-id {_dataToValidate.BallotId} har feil format",
                });
                ValidationResult.IsValid = false;
            }

            // Only the first fill percentage is compared, and First throws on an empty sequence;
            // e.g. 12.5 against a threshold of 20 adds a MissingStamp issue.
            if (_dataToValidate.StampFillPercentages.First() < _template.Outside.StampRegion.ThresholdPercent)
            {
                ValidationResult.Issues.Add(new BallotIssue
                {
                    Type = IssueType.MissingStamp,
                    Description = "Gyldig stempel mangler",
                });
                ValidationResult.IsValid = false;
            }

            var renumbering = _dataToValidate.Renumberings;
            // This is an inner join on CandidateNumber, so only renumberings that have a matching
            // template field are checked, and template fields with no renumbering are skipped.
            foreach (var number in _template.Inside.RenumberingFields.Items.Join(renumbering,
                rnf => rnf.CandidateNumber,
                rn => rn.CandidateNumber,
                (rnf, rn) => new {rn.CandidateNumber, rn.Text, rnf.Pattern}))
            {
                // Only integer parsing is tested here: "7" passes, while "7a" or an empty text
                // adds an InvalidRenumbering issue.
                if (!int.TryParse(number.Text, out _))
                {
                    ValidationResult.Issues.Add(new BallotIssue
                    {
                        Type = IssueType.InvalidRenumbering,
                        Description = $"Kan ikke renummerere kandidat {number.CandidateNumber} til \"{number.Text}\""
                    });
                    ValidationResult.IsValid = false;
                }
            }
        }
    }
}
