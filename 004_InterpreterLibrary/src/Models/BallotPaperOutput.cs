/*
 * Collects everything interpreted from one ballot paper: type, OCR results for ballot number and
 * id, fill percentages, per-candidate changes, write-ins and header results. Interpretation code
 * fills it through the internal Add methods and setters. Readers get read-only snapshots; most
 * change lists come back sorted by candidate number. Dirt-line detection is deferred to a supplied
 * delegate, and equality compares a selected subset of the interpreted content.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace InterpreterLibrary.Models
{
    public class BallotPaperOutput
    {
        private readonly IList<ListSelection> _listSelections = new List<ListSelection>();
        private readonly IList<PersonVote> _personVotes = new List<PersonVote>();
        private readonly IList<Renumbering> _renumberings = new List<Renumbering>();
        private readonly IList<float> _stampFillPercentages = new List<float>();
        private readonly IList<Strikeout> _strikeouts = new List<Strikeout>();
        private readonly IList<WriteIn> _writeIns = new List<WriteIn>();
        private readonly IList<BallotHeaderResult> _ballotHeaders = new List<BallotHeaderResult>();

        /// <summary>
        /// Stays null until SetDirtLineChecker is called, so HasDirtLines throws a
        /// NullReferenceException if read before that call.
        /// </summary>
        private Func<bool> _dirtLineChecker;

        public BallotType Type { get; internal set; }

        public float TypeConfidence { get; internal set; }

        public OcrResult BallotNo { get; internal set; }

        public OcrResult BallotId { get; internal set; }

        public OcrResult UnlistedAffiliationName { get; internal set; }

        /// <summary>
        /// Each access wraps the live list, so later AddStampFillPercentage calls show up through
        /// an earlier returned view.
        /// </summary>
        public IReadOnlyList<float> StampFillPercentages => new ReadOnlyCollection<float>(_stampFillPercentages);

        public float BlankFillPercentage { get; internal set; }

        /// <summary>
        /// Builds a new sorted copy on every access; OrderBy is stable, so entries with the same
        /// candidate number keep their insertion order.
        /// </summary>
        public IEnumerable<Strikeout> Strikeouts => new ReadOnlyCollection<Strikeout>(_strikeouts
            .OrderBy(e => e.CandidateNumber)
            .ToList());

        public IEnumerable<ListSelection> ListSelections => new ReadOnlyCollection<ListSelection>(_listSelections
            .OrderBy(e => e.CandidateNumber)
            .ToList());

        public IEnumerable<Renumbering> Renumberings => new ReadOnlyCollection<Renumbering>(_renumberings
            .OrderBy(e => e.CandidateNumber)
            .ToList());

        public IEnumerable<PersonVote> PersonVotes => new ReadOnlyCollection<PersonVote>(_personVotes
            .OrderBy(e => e.CandidateNumber)
            .ToList());

        /// <summary>
        /// Unlike the change lists, write-ins and headers keep insertion order, which also makes
        /// Equals order-sensitive for them.
        /// </summary>
        public IReadOnlyList<WriteIn> WriteIns => new ReadOnlyCollection<WriteIn>(_writeIns);

        public IReadOnlyCollection<BallotHeaderResult> BallotHeaders => new ReadOnlyCollection<BallotHeaderResult>(_ballotHeaders);

        internal void SetDirtLineChecker(Func<bool> function)
        {
            _dirtLineChecker = function;
        }

        /// <summary>
        /// Re-runs the checker on each read rather than caching a result.
        /// </summary>
        public bool HasDirtLines => _dirtLineChecker.Invoke();

        internal void AddStrikeout(Strikeout strikeout) => _strikeouts.Add(strikeout);

        internal void AddListSelection(ListSelection listSelection) => _listSelections.Add(listSelection);

        internal void AddRenumbering(Renumbering renumbering) => _renumberings.Add(renumbering);

        internal void AddPersonVote(PersonVote personVote) => _personVotes.Add(personVote);

        internal void AddWriteIn(WriteIn writeIn) => _writeIns.Add(writeIn);

        /// <summary>
        /// Appends to the header list that BallotHeaders exposes, despite the method's name.
        /// </summary>
        internal void AddAffiliationName(BallotHeaderResult ballotHeader) => _ballotHeaders.Add(ballotHeader);

        public void AddStampFillPercentage(float stampFillPercentage) => _stampFillPercentages.Add(stampFillPercentage);

        public override bool Equals(object obj)
        {
            // Any other type, or null, falls back to object's reference equality, which yields
            // false.
            if (!(obj is BallotPaperOutput)) return base.Equals(obj);
            var ballot = (BallotPaperOutput)obj;

            // The null-conditional access makes a missing OcrResult match one whose
            // InterpretedText is null. Type, TypeConfidence, stamp fills, list selections,
            // unlisted affiliation and dirt lines are not compared.
            if (ballot.BallotId?.InterpretedText != BallotId?.InterpretedText) return false;
            if (ballot.BallotNo?.InterpretedText != BallotNo?.InterpretedText) return false;
            // Floats are compared exactly, with no tolerance.
            if (ballot.BlankFillPercentage != BlankFillPercentage) return false;

            // Person votes are projected to tuples so only number, fill and text count; both sides
            // are already sorted by candidate number, so insertion order does not matter.
            var ballotPersonVotes = ballot.PersonVotes
                .Select(pv => (pv.CandidateNumber, pv.FillPercentage, pv.Text));
            var ballotPaperOutputPersonVotes = PersonVotes
                .Select(pv => (pv.CandidateNumber, pv.FillPercentage, pv.Text));

            if (!ballotPersonVotes.SequenceEqual(ballotPaperOutputPersonVotes)) return false;
            // Strikeouts and renumberings are compared element by element with their own Equals,
            // after sorting.
            if (!ballot.Strikeouts.SequenceEqual(Strikeouts)) return false;
            if (!ballot.Renumberings.SequenceEqual(Renumberings)) return false;

            // Write-ins are compared in insertion order, so the same write-ins added in a
            // different order make the outputs unequal.
            var ballotPaperOutputWriteIns = ballot.WriteIns
                .Select(w => (w.Affiliation, w.AffiliationFillPercentage, w.Name, w.NameFillPercentage));
            var writeIns = WriteIns
                .Select(w => (w.Affiliation, w.AffiliationFillPercentage, w.Name, w.NameFillPercentage));
            if (!ballotPaperOutputWriteIns.SequenceEqual(writeIns)) return false;

            var ballotPaperOutputAffiliations = ballot.BallotHeaders
                .Select(b => (b.AffiliationName, b.AffiliationNameConfidence, b.ContestName, b.ContestNameConfidence, b.TemplateFieldId));

            var affiliations = BallotHeaders
                .Select(b => (b.AffiliationName, b.AffiliationNameConfidence, b.ContestName, b.ContestNameConfidence, b.TemplateFieldId));

            return ballotPaperOutputAffiliations.SequenceEqual(affiliations);
        }
    }
}
